using System;

namespace AC.Launcher.Controls {
    /// <summary>
    /// Both values stay null until assigned, so handlers must allow for a missing name or message.
    /// </summary>
    public class ControllerErrorEventHandlerArgs : EventArgs {
        private string controllerName;
        private string errorMessage;

        public string ControllerName { get => this.controllerName; set => this.controllerName = value; }
        public string ErrorMessage { get => this.errorMessage; set => this.errorMessage = value; }
    }
}
