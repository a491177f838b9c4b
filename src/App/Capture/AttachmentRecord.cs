// One frame attachment of an event batch: the media.frames entry of the event JSON and the
// frame_<i>.jpg entry of the event ZIP. The code names it three ways; all three are this class.
global using EventRecord = App.Capture.AttachmentRecord;
global using MultipartFrameFile = App.Capture.AttachmentRecord;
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
