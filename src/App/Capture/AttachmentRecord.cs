// One frame attachment of an event batch: the media.frames entry of the event JSON and the
// frame_<i>.jpg entry of the event ZIP.
using System;

namespace App.Capture
{
    [Serializable]
    internal sealed class AttachmentRecord
    {
        public long timestamp;
        public int captureDurationMs;
        public int mainThreadCaptureMs;
        public int width;
        public int height;
        public string attachmentId;
    }
}
