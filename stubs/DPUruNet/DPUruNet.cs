// Stand-in for the U.are.U SDK 3.x (DPUruNet). A reader is a device, and this stands for a machine
// with none attached: ReaderCollection.GetReaders() finds no reader, so the station reports its
// reader unavailable. Only the types and members the station calls are here.

namespace DPUruNet;

public static class Constants
{
    public enum ResultCode
    {
        DP_SUCCESS,
        DP_DEVICE_BUSY,
        DP_DEVICE_FAILURE,
        DP_ENROLLMENT_INVALID_SET,
        DP_ENROLLMENT_NOT_READY,
        DP_INVALID_PARAMETER,
    }

    public enum CapturePriority
    {
        DP_PRIORITY_COOPERATIVE,
        DP_PRIORITY_EXCLUSIVE,
    }

    public enum CaptureProcessing
    {
        DP_IMG_PROC_DEFAULT,
    }

    public enum CaptureQuality
    {
        DP_QUALITY_GOOD,
        DP_QUALITY_TIMED_OUT,
        DP_QUALITY_CANCELED,
        DP_QUALITY_NO_FINGER,
        DP_QUALITY_FAKE_FINGER,
        DP_QUALITY_FINGER_TOO_LEFT,
        DP_QUALITY_FINGER_TOO_RIGHT,
        DP_QUALITY_FINGER_TOO_HIGH,
        DP_QUALITY_FINGER_TOO_LOW,
        DP_QUALITY_FINGER_OFF_CENTER,
        DP_QUALITY_READER_DIRTY,
    }

    public static class Formats
    {
        public enum Fid
        {
            ANSI,
        }

        public enum Fmd
        {
            ANSI,
            DP_PRE_REGISTRATION,
            DP_REGISTRATION,
            DP_VERIFICATION,
        }
    }
}

/// <summary>The readers attached to this machine: none.</summary>
public sealed class ReaderCollection : IDisposable
{
    private readonly List<Reader> _readers = [];

    public static ReaderCollection GetReaders() => new();

    public int Count => _readers.Count;

    public Reader this[int index] => _readers[index];

    public void Dispose() => _readers.Clear();
}

public sealed class ReaderDescription
{
    public string SerialNumber { get; init; } = "";
    public string Name { get; init; } = "";
    public ReaderId? Id { get; init; }
}

public sealed class ReaderId
{
    public string ProductName { get; init; } = "";
}

public sealed class ReaderCapabilities
{
    public int[] Resolutions { get; init; } = [];
}

/// <summary>A reader; none is ever listed, so none is opened.</summary>
public sealed class Reader : IDisposable
{
    public delegate void CaptureCallback(CaptureResult result);

    public event CaptureCallback? On_Captured;

    public ReaderDescription? Description { get; init; }

    public ReaderCapabilities? Capabilities { get; init; }

    public Constants.ResultCode Open(Constants.CapturePriority priority) => Constants.ResultCode.DP_DEVICE_FAILURE;

    public Constants.ResultCode CaptureAsync(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int resolution) =>
        Constants.ResultCode.DP_DEVICE_FAILURE;

    public void CancelCapture()
    {
    }

    public void Dispose() => On_Captured = null;
}

public sealed class Fiv
{
    public byte[]? RawImage { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}

/// <summary>A captured image.</summary>
public sealed class Fid
{
    public List<Fiv> Views { get; init; } = [];
}

/// <summary>A fingerprint minutiae template.</summary>
public sealed class Fmd
{
    public Fmd(byte[] bytes, int format, string version)
    {
        Bytes = bytes;
        Format = format;
        Version = version;
    }

    public byte[] Bytes { get; }
    public int Format { get; }
    public string Version { get; }
}

public class Result
{
    public Constants.ResultCode ResultCode { get; init; }
}

public sealed class DataResult<T> : Result
{
    public T? Data { get; init; }
}

public sealed class CaptureResult : Result
{
    public Constants.CaptureQuality Quality { get; init; }
    public Fid? Data { get; init; }
}

public sealed class IdentifyResult : Result
{
    public int[][] Indexes { get; init; } = [];
}

public sealed class CompareResult : Result
{
    public int Score { get; init; } = int.MaxValue;
}

/// <summary>Imports a stored template in the format it is said to be in.</summary>
public static class Importer
{
    public static DataResult<Fmd> ImportFmd(byte[] bytes, Constants.Formats.Fmd from, Constants.Formats.Fmd to) =>
        bytes.Length == 0
            ? new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_INVALID_PARAMETER }
            : new DataResult<Fmd> { Data = new Fmd(bytes, (int)to, "1.0.0") };
}

/// <summary>Feature extraction needs a reader's image; with none there is nothing to extract.</summary>
public static class FeatureExtraction
{
    public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd format) =>
        new() { ResultCode = Constants.ResultCode.DP_DEVICE_FAILURE };
}

/// <summary>Comparison needs extracted features, which this machine cannot make.</summary>
public static class Comparison
{
    public static IdentifyResult Identify(Fmd probe, int probeView, Fmd[] gallery, int threshold, int candidates) => new();

    public static CompareResult Compare(Fmd probe, int probeView, Fmd candidate, int candidateView) => new();
}

public static class Enrollment
{
    public static DataResult<Fmd> CreateEnrollmentFmd(Constants.Formats.Fmd format, IEnumerable<Fmd> samples) =>
        new() { ResultCode = Constants.ResultCode.DP_ENROLLMENT_NOT_READY };
}
