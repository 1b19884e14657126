/*
 * The settings window: one tab per settings page of the attached plugins, all editing one draft
 * copy of the config. 保存 copies the draft into the live config and writes it; 取消 drops it.
 */
namespace Luban4;

internal sealed class SettingsForm : Form
{
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };

    public SettingsForm(IPluginHost host, string? tabTitle)
    {
        Text = "鲁班4号 设置";
        Size = new Size(960, 600);
        StartPosition = FormStartPosition.CenterScreen;
        var draft = host.Config.Clone();
        foreach (var contributor in host.Plugins.OfType<ISettingsContributor>())
        {
            var page = new TabPage(contributor.TabTitle);
            page.Controls.Add(contributor.CreatePage(draft, host));
            _tabs.TabPages.Add(page);
        }

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var cancel = new Button { Text = "取消", AutoSize = true };
        cancel.Click += (_, _) => Close();
        var save = new Button { Text = "保存", AutoSize = true };
        save.Click += (_, _) =>
        {
            host.Config.CopyFrom(draft);
            host.SaveConfig();
            host.RefreshTray();
            Close();
        };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);

        Controls.Add(_tabs);
        Controls.Add(buttons);
        SelectTab(tabTitle);
    }

    public void SelectTab(string? tabTitle)
    {
        foreach (TabPage page in _tabs.TabPages)
            if (page.Text == tabTitle) _tabs.SelectedTab = page;
    }
}
