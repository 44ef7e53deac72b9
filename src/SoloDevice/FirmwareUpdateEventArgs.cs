/*
 * Carry a firmware update's byte progress and its messages, flagged when they are errors.
 */
using System;

namespace TSoloManager.SoloDevice
{
    public class FirmwareUpdateProgressEventArgs : EventArgs
    {
        public int BytesTotal;
        public int BytesWritten;
    }

    public class FirmwareUpdateMessageEventArgs : EventArgs
    {
        public bool IsError;
        public string Message;
    }
}
