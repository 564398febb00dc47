using System;
using System.Drawing;
using System.Windows.Forms;

namespace soldador.UserConfig
{
    /// <summary>
    /// 配置对话框：PropertyGrid 直接编辑 AppSettings.Instance
    /// </summary>
    internal sealed class SettingsDialog : Form
    {
        private readonly AppSettings _settings;
        private readonly PropertyGrid _propertyGrid;
        private readonly Button _okButton;
        private readonly Button _cancelButton;
        private readonly Button _resetButton;

        public SettingsDialog()
        {
            _settings = AppSettings.Instance;

            Text = "设置";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 600);
            MinimizeBox = false;
            MaximizeBox = false;

            _propertyGrid = new PropertyGrid
            {
                Dock = DockStyle.Fill,
                SelectedObject = _settings
            };

            _okButton = new Button { Text = "确定", Size = new Size(90, 28), Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
            _cancelButton = new Button { Text = "取消", Size = new Size(90, 28), Anchor = AnchorStyles.Right | AnchorStyles.Bottom, DialogResult = DialogResult.Cancel };
            _resetButton = new Button { Text = "重置", Size = new Size(90, 28), Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
            _okButton.Click += OnOkClick;
            _resetButton.Click += OnResetClick;

            var buttonPanel = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 44 };
            _resetButton.Location = new Point(8, 8);
            _cancelButton.Location = new Point(buttonPanel.Width - 98, 8);
            _okButton.Location = new Point(buttonPanel.Width - 196, 8);
            buttonPanel.Controls.Add(_resetButton);
            buttonPanel.Controls.Add(_okButton);
            buttonPanel.Controls.Add(_cancelButton);

            Controls.Add(_propertyGrid);
            Controls.Add(buttonPanel);
            AcceptButton = _okButton;
            CancelButton = _cancelButton;
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            // The dialog stays open when validation fails (its message box has told why) or the
            // file cannot be written.
            if (!_settings.Validate() || !_settings.Save())
            {
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private void OnResetClick(object sender, EventArgs e)
        {
            // Defaults in memory only; they reach the file through OK.
            _settings.Reset();
            _propertyGrid.Refresh();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancel or the close box: the grid edited the shared instance, so the saved file is
            // read back and the unsaved edits are dropped.
            if (DialogResult != DialogResult.OK)
            {
                _settings.Load();
            }

            base.OnFormClosed(e);
        }
    }
}
