/*
 * Event data that pairs a controller name with an error message.
 */
using System;

namespace AC.Launcher.Controls {
    public class ControllerErrorEventHandlerArgs : EventArgs {
        public string ControllerName { get; set; }
        public string ErrorMessage { get; set; }
    }
}
