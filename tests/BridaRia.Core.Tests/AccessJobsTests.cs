/*
 * Drives the Core's access flow end to end against a WebStation: the orchestrator admitting,
 * refusing and logging an employee with a recording line as the door, barcode lookup, door faults
 * turned into text, the highlight and sound picked for each result, and the sound, image and log
 * helpers along with LegacyCipher. Each test builds its state through the station's Store and Add,
 * then asserts only on the returned results, the line's writes and the store's counts. The relay's
 * delayed close is awaited through WebStation.Eventually rather than a fixed wait.
 */
using BridaRia.Core.Config;
using BridaRia.Core.Devices;
using BridaRia.Core.Domain;
using BridaRia.Core.Engagement;
using BridaRia.Core.Logging;
using BridaRia.Core.Rules;
using BridaRia.Core.Sounds;
using BridaRia.Core.Voice;
using BridaRia.Core.Web;

namespace BridaRia.Core.Tests;

/// <summary>The access jobs through the Core, joined as the start joins it in web mode.</summary>
public class AccessJobsTests
{
    private static readonly DateTime Today = WebStation.Now.Date;

    [Fact]
    public async Task IdentifiedMember_IsAdmittedThroughTheDoor_RefusedWhenExpired_AndAnEmployeeMarksAttendance()
    {
        using var station = new WebStation();
        var line = new RecordingLine();
        // RelayType 1 is the relay the test expects Open(1) and Close(1) on; StopMilliseconds 20
        // keeps the wait before the close short.
        var settings = new AccessSettings { RelayType = 1, StopMilliseconds = 20 };
        // The factory argument replaces the serial port with the recording line, so the door's
        // writes can be checked.
        using var relay = new SerialRelayController(settings, NullLog.Instance, _ => line);
        var orchestrator = station.Orchestrator(settings, relay);
        var active = station.Add(WebStation.Member(1, Today.AddDays(40)));
        var expired = station.Add(WebStation.Member(2, Today.AddDays(-1)));
        station.Store.ReplaceEmployees([new LocalEmployee(7, "Elena Soto", "", 0, null)]);

        var granted = orchestrator.Process(active);
        // The close comes after the stop time rather than inside Process, so the test waits until
        // both writes are there.
        await WebStation.Eventually(() => line.Writes.Count == 2);
        Assert.True(granted.IsGranted);
        Assert.Equal(new[] { RelayCommands.Open(1), RelayCommands.Close(1) }, line.Writes);
        Assert.Equal(1, station.Store.VisitsOn(false, 1, Today));
        // A granted entry stores one visit for today and leaves one record pending.
        Assert.Equal(1, station.Store.Counts().Pending);

        // An expired member is refused: one rejection, no visit, and no new write to the line,
        // which still holds the two from before.
        var refused = orchestrator.Process(expired);
        Assert.False(refused.IsGranted);
        Assert.Equal(1, station.Rejections());
        Assert.Equal(0, station.Store.VisitsOn(false, 2, Today));
        Assert.Equal(2, line.Writes.Count);

        // Employee 7 is processed like a member but gets the Employee tone and a visit stored
        // under the employee flag, which makes two pending.
        var attendance = orchestrator.Process(station.Repo.FindUserById(7)!);
        Assert.Equal(AccessTone.Employee, attendance.Tone);
        Assert.Equal(1, station.Store.VisitsOn(true, 7, Today));
        Assert.Equal(2, station.Store.Counts().Pending);
    }

    [Fact]
    public void TypedOrScannedCode_FindsMembersCardsAndEmployees_AndRefusesOtherText()
    {
        using var station = new WebStation();
        station.Add(WebStation.Member(1001, Today.AddDays(30), code: "S1001"));
        station.Add(WebStation.Member(1002, Today.AddDays(30), code: "S1002"));
        station.Add(WebStation.Member(1004, Today.AddDays(30), card: "0012345678"));
        station.Store.ReplaceEmployees([new LocalEmployee(7, "Elena Soto", "", 0, null)]);
        var lookup = new BarcodeLookup(station.Repo, 1);

        // Spaces around the code, a trailing underscore and a carriage return from the scanner are
        // expected to be ignored.
        Assert.Equal(1001, lookup.Find(" S1001_\r")?.IdSocio);
        // A bare number finds member 1002, whose code is S1002.
        Assert.Equal(1002, lookup.Find("1002")?.IdSocio);
        Assert.Equal(1004, lookup.Find("0012345678")?.IdSocio);
        // A read that differs from the card 0012345678 only in its first two digits still finds
        // it, while a shorter tail such as 45678 does not.
        Assert.Equal(1004, lookup.Find("9912345678")?.IdSocio);
        Assert.Null(lookup.Find("45678"));
        Assert.Null(lookup.Find("*"));
        // USU followed by an id and * followed by an id both find employee 7 and mark the result
        // as an employee.
        Assert.Equal((7L, true), lookup.Find("USU7") is { } byCode ? (byCode.IdSocio, byCode.IsEmployee) : default);
        Assert.Equal((7L, true), lookup.Find("*7") is { } byStar ? (byStar.IdSocio, byStar.IsEmployee) : default);
        // A quote, a lone % or * and an unknown code all give null.
        Assert.Null(lookup.Find("S1001'"));
        Assert.Null(lookup.Find("%"));
        Assert.Null(lookup.Find("S9999"));
    }

    [Fact]
    public async Task DoorByCommand_OpensAndCloses_ReopensAPortThatStopped_AndShowsAFailingPort()
    {
        using var station = new WebStation();
        var settings = new AccessSettings { RelayType = 4, DoorComPort = 3 };
        // The first line opened fails and the second works, so the door only gets through if the
        // controller opens a new line after the failure.
        var lines = new Queue<RecordingLine>([new RecordingLine { Fails = true }, new RecordingLine()]);
        using var relay = new SerialRelayController(settings, NullLog.Instance, _ => lines.Dequeue());
        var orchestrator = station.Orchestrator(settings, relay);
        relay.Prepare();
        // Prepare has already taken the failing line, so the one left in the queue is the line a
        // reopen receives.
        var reopened = lines.Peek();

        Assert.True(await orchestrator.OpenDoorManuallyAsync());
        await orchestrator.CloseDoorAsync();
        Assert.Equal(new[] { RelayCommands.Open(4), RelayCommands.Close(4) }, reopened.Writes);
        Assert.Equal("", orchestrator.DoorProblem);

        // Each exception on opening maps to its own DoorProblem text for COM3:
        // UnauthorizedAccessException to busy, TimeoutException to not responding.
        using var busy = new SerialRelayController(settings, NullLog.Instance, _ => throw new UnauthorizedAccessException());
        var shown = station.Orchestrator(settings, busy);
        var changes = 0;
        // The handler is attached before Prepare, so exactly one change is counted when the fault
        // appears.
        shown.DoorProblemChanged += () => changes++;
        busy.Prepare();
        Assert.Equal("PUERTA: COM3 OCUPADO POR OTRO PROGRAMA", shown.DoorProblem);
        Assert.Equal(1, changes);
        // With the port busy, a manual open reports false instead of throwing.
        Assert.False(await shown.OpenDoorManuallyAsync());

        using var silent = new SerialRelayController(settings, NullLog.Instance, _ => throw new TimeoutException());
        silent.Prepare();
        // An orchestrator created after Prepare still sees the fault that Prepare found.
        Assert.Equal("PUERTA: COM3 NO RESPONDE", station.Orchestrator(settings, silent).DoorProblem);

        // A port that is not there shows nothing unless a door is expected or the test buttons are on.
        using var missing = new SerialRelayController(settings, NullLog.Instance, _ => throw new IOException());
        missing.Prepare();
        Assert.Equal("", station.Orchestrator(settings, missing).DoorProblem);
        // The same missing port shows NO DISPONIBLE once TestPassButtons is on, even with no
        // RelayType set.
        Assert.Equal("PUERTA: COM3 NO DISPONIBLE", station.Orchestrator(new AccessSettings { DoorComPort = 3, TestPassButtons = true }, missing).DoorProblem);
    }

    [Fact]
    public void Result_GetsItsHighlightSoundAndRenewalVoice()
    {
        using var station = new WebStation();
        // Each member below meets one of these marks: expiry within RedDaysBefore 2, no signed
        // waiver, a gap beyond AbsenceDays 10, StreakDays 2, or the milestone visit 3.
        var settings = new AccessSettings
        {
            RedDaysBefore = 2, ValidateSignedWaiver = true, AbsenceDays = 10, StreakDays = 2, Milestones = [3],
        };
        var orchestrator = station.Orchestrator(settings);
        var far = Today.AddDays(90);
        var visit = 0L;
        // Adds a member plus one server visit at 8:00 for each entry in daysAgo, with visit ids
        // counting up from 1 across all members.
        Member With(long id, DateTime expires, bool waiver = true, DateTime? birth = null, params int[] daysAgo)
        {
            var member = station.Add(WebStation.Member(id, expires, waiver: waiver, birth: birth));
            station.Store.AddServerVisits(daysAgo.Select(days => (++visit, false, id, Today.AddDays(-days).AddHours(8))));
            return member;
        }

        // 10 was born on this date, so birthday; 11 expires tomorrow, within 2 days, so renewal
        // highlight and sound; 12 lacks the waiver, so renewal highlight but the plain entry
        // sound; 13 last came 20 days ago, past 10, so comeback; 14 has two earlier visits, making
        // today visit 3; 15 came on each of the last three days, a streak; 16 came only yesterday
        // and gets motivation.
        var cases = new (Member Member, AccessHighlight Highlight, SoundCue Cue)[]
        {
            (With(10, far, birth: Today.AddYears(-30)), AccessHighlight.Birthday, SoundCue.Birthday),
            (With(11, Today.AddDays(1)), AccessHighlight.Renewal, SoundCue.Renewal),
            (With(12, far, waiver: false), AccessHighlight.Renewal, SoundCue.Entry),
            (With(13, far, daysAgo: 20), AccessHighlight.Comeback, SoundCue.Comeback),
            (With(14, far, daysAgo: [5, 3]), AccessHighlight.Milestone, SoundCue.Milestone),
            (With(15, far, daysAgo: [3, 2, 1]), AccessHighlight.Streak, SoundCue.Streak),
            (With(16, far, daysAgo: 1), AccessHighlight.Motivation, SoundCue.Entry),
        };

        var results = cases.Select(c => orchestrator.Process(c.Member)).ToList();

        Assert.Equal(cases.Select(c => (c.Member.IdSocio, c.Highlight, c.Cue)),
            results.Select(r => (r.Member.IdSocio, AccessHighlights.For(r), SoundCues.For(r))));
        // The comeback case sets the result's tone as well as its highlight.
        Assert.Equal(AccessTone.Comeback, results[3].Tone);

        // With a picker that always returns 0, the renewal line for member 11 is exactly this
        // sentence, using the member's spoken name.
        Assert.Equal("Ana, tu membresía vence mañana. Pasa a recepción a renovarla.",
            new RenewalVoiceScript(new SpokenNames(), _ => 0).For(results[1]));
    }

    [Fact]
    public void SoundsOnDisk_PoolNumberedVariants_FallBack_AndWavDurationIsRead()
    {
        using var folder = new TempFolder();
        // The files are empty; only their names matter for pooling.
        foreach (var name in new[] { "entrada.wav", "entrada-01.wav", "racha.wav", "entradas.wav", "cumple.txt" })
            folder.File(name, "");
        var library = SoundLibrary.Load(folder.Path, _ => 0);

        // entrada.wav and entrada-01.wav pool for Entry; entradas.wav is not a numbered variant
        // and cumple.txt is not a sound.
        Assert.Equal(2, library.CountFor(SoundCue.Entry));
        Assert.Equal(0, library.CountFor(SoundCue.Birthday));
        // Even with a picker that always returns 0, two calls in a row give different entry files.
        Assert.NotEqual(library.Next(SoundCue.Entry), library.Next(SoundCue.Entry));
        // Cues without a file fall back: Milestone to the streak sound, Comeback to an entry
        // sound, and Denied to nothing.
        Assert.EndsWith("racha.wav", library.Next(SoundCue.Milestone));
        Assert.Contains("entrada", library.Next(SoundCue.Comeback));
        Assert.Null(library.Next(SoundCue.Denied));

        // 8 kHz, mono, 16 bits: 16 000 bytes a second, so 32 000 bytes of data last 2 s.
        using var wav = new MemoryStream();
        using (var writer = new BinaryWriter(wav, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            writer.Write("RIFF"u8); writer.Write(36 + 32000); writer.Write("WAVE"u8);
            writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
            writer.Write("data"u8); writer.Write(32000); writer.Write(new byte[32000]);
        }
        var path = Path.Combine(folder.Path, "entrada.wav");
        File.WriteAllBytes(path, wav.ToArray());
        Assert.Equal(TimeSpan.FromSeconds(2), WavFile.Duration(path));
        // racha.wav is still empty, so no duration can be read and null comes back.
        Assert.Null(WavFile.Duration(Path.Combine(folder.Path, "racha.wav")));
    }

    [Fact]
    public void ImageFolder_KeepsNameOrder_NeverRepeatsARandomPick_AndRefreshes()
    {
        using var folder = new TempFolder();
        foreach (var name in new[] { "b.jpg", "a.PNG", "c.gif", "d.txt" }) folder.File(name, "");
        // Of these files only .png and .jpg count, regardless of case (.gif and .txt are left
        // out), and they are kept sorted by name.
        var images = Media.ImageFolder.Load(folder.Path, _ => 0);

        Assert.Equal(new[] { "a.PNG", "b.jpg" }, images.Files.Select(Path.GetFileName));
        // NextInOrder wraps back to the first file after the last.
        Assert.Equal(new[] { "a.PNG", "b.jpg", "a.PNG" }, new[] { images.NextInOrder(), images.NextInOrder(), images.NextInOrder() }.Select(Path.GetFileName));
        // Even with a picker fixed at 0, NextRandom does not give the same file twice in a row.
        Assert.NotEqual(images.NextRandom(), images.NextRandom());

        folder.File("c.jpeg", "");
        // Refresh re-reads the folder and counts the new .jpeg.
        Assert.Equal(3, images.Refresh().Count);
        // A folder that doesn't exist gives an empty list, not an error.
        Assert.Equal(0, Media.ImageFolder.Load(Path.Combine(folder.Path, "falta")).Count);
    }

    [Fact]
    public void DailyLog_WritesTheDaysFile_AndQuietLogSwallowsFailures()
    {
        using var folder = new TempFolder();
        var logs = Path.Combine(folder.Path, "logs");
        var log = new FileLog(logs);

        log.Info("Inicio");
        log.Error("Falla", new InvalidOperationException("detalle"));

        // One file per day, named huella- followed by the local date as yyyyMMdd.
        var text = File.ReadAllText(Path.Combine(logs, $"huella-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("[INFO] Inicio", text);
        Assert.Contains("[ERROR] Falla :: System.InvalidOperationException: detalle", text);
        // QuietLog must not let the inner log's IOException through.
        new QuietLog(new ThrowingLog()).Warn("no revienta");
    }

    [Fact]
    public void LegacyCipher_ShiftsByTheLengthAndRoundTripsBitExactly()
    {
        // abc is three characters long, so each character is shifted by 3, giving def.
        Assert.Equal("def", Security.LegacyCipher.Encrypt("abc"));
        const string password = "Clave-2026 ñ\u00ff\u4e2d";
        // Non-ASCII characters, up to a CJK one, must come back unchanged.
        Assert.Equal(password, Security.LegacyCipher.Decrypt(Security.LegacyCipher.Encrypt(password)));
        Assert.Equal("", Security.LegacyCipher.Encrypt(""));
    }

    /// <summary>
    /// A log whose every call throws, used to check that QuietLog swallows its failures.
    /// </summary>
    private sealed class ThrowingLog : ILog
    {
        public void Info(string message) => throw new IOException();
        public void Warn(string message) => throw new IOException();
        public void Error(string message, Exception? exception = null) => throw new IOException();
    }
}
