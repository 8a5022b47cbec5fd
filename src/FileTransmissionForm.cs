/*
 * A dialog that follows a flash operation through its FlashOperationEvents. The constructor
 * subscribes to Notification and Finished, and each event is queued onto the dialog's thread. A
 * notification either moves the progress bar or adds a line naming the step and its outcome.
 * Finished shows the result and enables the close button, which is the only way out because the
 * control box is hidden.
 */
using System;
using System.Windows.Forms;

using Jalterex.FirmwareUpdater.Helpers;
using Jalterex.FirmwareUpdater.Operations.Flash;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// Shows the flashing steps and the data progress; it can be closed once flashing finished.
    /// </summary>
    public class FileTransmissionForm : Form
    {
        /// <summary>
        /// Set on each completed step, so it is true only when the last completed step was
        /// Disconnect; it is read once, when Finished arrives.
        /// </summary>
        private bool _succeeded;

        private Label deviceLabel;
        private ListBox stepsListBox;
        private ProgressBar progressBar;
        private Label resultLabel;
        private Button closeButton;

        public FileTransmissionForm(DeviceType deviceType, FlashOperationEvents events)
        {
            InitializeComponent();
            deviceLabel.Text = string.Format("Device: {0}", deviceType);

            // Events come from the flashing thread, possibly before the dialog is shown. With the
            // handle created here, InvokeAsync queues them on this thread in the order raised.
            CreateHandle();
            events.Notification += (sender, e) => this.InvokeAsync(() => OnNotification(e));
            events.Finished += (sender, e) => this.InvokeAsync(OnFinished);
        }

        private void OnNotification(FlashOperationEventArgs e)
        {
            switch (e)
            {
                case FlashOperationProgressEventArgs progress:
                    progressBar.Maximum = progress.Count;
                    // Index counts from zero, so item 0 of 10 shows 1 of 10; Min keeps the value
                    // within Maximum if Index reaches Count.
                    progressBar.Value = Math.Min(progress.Index + 1, progress.Count);
                    return;
                case FlashOperationStartEventArgs _:
                    AddStep(e.State, "started");
                    break;
                case FlashOperationCompletedEventArgs _:
                    _succeeded = e.State == FlashOperationState.Disconnect;
                    AddStep(e.State, "completed");
                    break;
                case FlashOperationFailedEventArgs _:
                    AddStep(e.State, "failed");
                    break;
                case FlashOperationErrorEventArgs error:
                    AddStep(e.State, error.Exception.Message);
                    break;
            }
        }

        private void AddStep(FlashOperationState state, string text)
        {
            stepsListBox.Items.Add(string.Format("{0}: {1}", state, text));
            // Scrolls the list so the newest step stays in view.
            stepsListBox.TopIndex = stepsListBox.Items.Count - 1;
        }

        private void OnFinished()
        {
            resultLabel.Text = _succeeded ? "The update succeeded." : "The update failed.";
            closeButton.Enabled = true;
        }

        private void InitializeComponent()
        {
            deviceLabel = new Label();
            stepsListBox = new ListBox();
            progressBar = new ProgressBar();
            resultLabel = new Label();
            closeButton = new Button();
            SuspendLayout();
            //
            // deviceLabel
            //
            deviceLabel.AutoSize = true;
            deviceLabel.Location = new System.Drawing.Point(12, 12);
            deviceLabel.Name = "deviceLabel";
            //
            // stepsListBox
            //
            stepsListBox.Location = new System.Drawing.Point(12, 34);
            stepsListBox.Name = "stepsListBox";
            stepsListBox.Size = new System.Drawing.Size(360, 160);
            stepsListBox.TabIndex = 0;
            //
            // progressBar
            //
            progressBar.Location = new System.Drawing.Point(12, 202);
            progressBar.Name = "progressBar";
            progressBar.Size = new System.Drawing.Size(360, 20);
            //
            // resultLabel
            //
            resultLabel.AutoSize = true;
            resultLabel.Location = new System.Drawing.Point(12, 234);
            resultLabel.Name = "resultLabel";
            //
            // closeButton
            //
            closeButton.DialogResult = DialogResult.OK;
            closeButton.Enabled = false;
            closeButton.Location = new System.Drawing.Point(297, 229);
            closeButton.Name = "closeButton";
            closeButton.Size = new System.Drawing.Size(75, 23);
            closeButton.TabIndex = 1;
            closeButton.Text = "Close";
            //
            // FileTransmissionForm
            //
            ClientSize = new System.Drawing.Size(384, 290);
            ControlBox = false;
            Controls.Add(deviceLabel);
            Controls.Add(stepsListBox);
            Controls.Add(progressBar);
            Controls.Add(resultLabel);
            Controls.Add(closeButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "FileTransmissionForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Firmware update";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
