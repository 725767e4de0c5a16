using System;
using System.Drawing;
using System.Windows.Forms;

namespace WarcraftScreenshotReader {
    /// <summary>
    /// Opens a screenshot, shows it and its save code, and copies a valid code to the clipboard.
    /// </summary>
    public class MainForm : Form {
        public MainForm() {
            Text = Program.ProgramName;
            ClientSize = new Size(800, 600);

            screenshotPictureBox = new PictureBox();
            screenshotPictureBox.Dock = DockStyle.Fill;
            screenshotPictureBox.SizeMode = PictureBoxSizeMode.Zoom;

            codeTextBox = new TextBox();
            codeTextBox.Dock = DockStyle.Top;
            codeTextBox.ReadOnly = true;

            Button openButton = new Button();
            openButton.Dock = DockStyle.Top;
            openButton.Text = "Open...";
            openButton.Click += OpenButtonClick;

            // Docking runs from the last control added, so the button ends up on top.
            Controls.Add(screenshotPictureBox);
            Controls.Add(codeTextBox);
            Controls.Add(openButton);
        }

        private void OpenButtonClick(object sender, EventArgs e) {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Filter = "Screenshots (*.tga)|*.tga";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    OpenScreenshot(dialog.FileName);
            }
        }

        public void OpenScreenshot(string fileName) {
            TgaImage screenshot;
            try {
                screenshot = new TgaImage(fileName);
            } catch (Exception e) {
                MessageBox.Show(e.Message, Program.ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            bool success;
            string saveCode = WarcraftScreenshotDecoder.Decode(screenshot, out success);
            screenshotPictureBox.Image = screenshot.CreateImage();
            codeTextBox.Text = saveCode;

            if (success) {
                Clipboard.SetText(saveCode);
            } else {
                // As in Program, clearing on failure keeps an earlier code from being pasted by mistake.
                Clipboard.Clear();
            }
        }

        private readonly PictureBox screenshotPictureBox;
        private readonly TextBox codeTextBox;
    }
}
