// Stand-in for the DigitalPersona One Touch SDK (DPFP). A reader is a device, and this stands for a
// machine with none attached: Capture.StartCapture fails as the SDK does without a reader, so the
// station reports its reader unavailable. Only the types and members the station calls are here.

namespace DPFP
{
    /// <summary>A capture from the reader; none is ever produced here.</summary>
    public sealed class Sample
    {
    }

    /// <summary>Features extracted from a sample.</summary>
    public sealed class FeatureSet
    {
    }

    /// <summary>An enrolled fingerprint template, kept as its serialized bytes.</summary>
    public sealed class Template
    {
        public byte[] Bytes { get; private set; } = [];

        public void DeSerialize(byte[] bytes) => Bytes = bytes;
    }
}

namespace DPFP.Capture
{
    public enum Priority
    {
        Low,
        Normal,
        High,
    }

    public enum CaptureFeedback
    {
        None,
        Good,
    }

    /// <summary>Receives the capture's events.</summary>
    public interface EventHandler
    {
        void OnComplete(object capture, string readerSerialNumber, Sample sample);
        void OnFingerTouch(object capture, string readerSerialNumber);
        void OnFingerGone(object capture, string readerSerialNumber);
        void OnReaderConnect(object capture, string readerSerialNumber);
        void OnReaderDisconnect(object capture, string readerSerialNumber);
        void OnSampleQuality(object capture, string readerSerialNumber, CaptureFeedback captureFeedback);
    }

    /// <summary>The capture component. With no reader attached it cannot start.</summary>
    public sealed class Capture : IDisposable
    {
        public Capture()
            : this(Priority.Normal)
        {
        }

        public Capture(Priority priority) => CapturePriority = priority;

        public Priority CapturePriority { get; }

        public EventHandler? EventHandler { get; set; }

        public void StartCapture() =>
            throw new InvalidOperationException("No hay lector de huella conectado");

        public void StopCapture()
        {
        }

        public void Dispose() => EventHandler = null;
    }

    /// <summary>Turns a sample into a picture; there is no sample image without a reader.</summary>
    public sealed class SampleConversion
    {
        public void ConvertToPicture(Sample sample, ref System.Drawing.Bitmap? bitmap) => bitmap = null;
    }
}

namespace DPFP.Processing
{
    public enum DataPurpose
    {
        Unknown,
        Verification,
        Enrollment,
    }

    /// <summary>Feature extraction: without a reader's sample, every extraction is unusable.</summary>
    public sealed class FeatureExtraction
    {
        public void CreateFeatureSet(Sample sample, DataPurpose purpose, ref Capture.CaptureFeedback feedback, ref FeatureSet features) =>
            feedback = Capture.CaptureFeedback.None;
    }

    /// <summary>Collects features until a template can be made.</summary>
    public sealed class Enrollment
    {
        private const uint SamplesPerTemplate = 4;

        public enum Status
        {
            Unknown,
            Insufficient,
            Failed,
            Ready,
        }

        public uint FeaturesNeeded { get; private set; } = SamplesPerTemplate;

        public Status TemplateStatus => FeaturesNeeded == 0 ? Status.Ready : Status.Insufficient;

        public Template Template { get; } = new();

        public void AddFeatures(FeatureSet features)
        {
            if (FeaturesNeeded > 0) FeaturesNeeded--;
        }

        public void Clear() => FeaturesNeeded = SamplesPerTemplate;
    }
}

namespace DPFP.Verification
{
    /// <summary>Compares features against a template; nothing matches without a reader.</summary>
    public sealed class Verification
    {
        public sealed class Result
        {
            public bool Verified { get; set; }
        }

        public void Verify(FeatureSet features, Template template, ref Result result) => result.Verified = false;
    }
}
