/*
 * Unit checks for small text and timing helpers: IniFile parsing and encoding detection,
 * MotivationPhrases loading and name filling, SpokenNames, WeekdayCodes and VoiceTiming's bounded
 * delays. Each case uses fixed inputs, and writes files into a TempFolder wherever a loader needs
 * a path.
 */
using System.Text;
using BridaRia.Core.Config;
using BridaRia.Core.Engagement;
using BridaRia.Core.Rules;
using BridaRia.Core.Voice;

namespace BridaRia.Core.Tests;

/// <summary>The settings parser, phrases, spoken names, weekday codes and voice timing.</summary>
public class TextAndTimingTests
{
    [Fact]
    public void IniFile_SkipsComments_KeepsTheFirstKey_AndReadsLeadingNumbers()
    {
        // Sections and keys match without regard to case. The later dias=99 loses to the first
        // Dias, a value keeps everything after the first '=', and a second [SERVIDOR] header adds
        // keys to the same section.
        var ini = IniFile.Parse("; nota\r\n# otra\r\n[Servidor]\r\nDias = 30 días\r\ndias=99\r\nTexto=a=b;c\r\nActivo=true\r\n[SERVIDOR]\r\nNuevo=1\r\n");

        // GetInt reads the leading number of '30 días'.
        Assert.Equal(30, ini.GetInt("SERVIDOR", "DIAS"));
        Assert.Equal("a=b;c", ini.GetString("servidor", "Texto"));
        Assert.True(ini.GetBool("SERVIDOR", "Activo", true));
        Assert.False(ini.GetBool("SERVIDOR", "Activo"));
        Assert.Equal(1, ini.GetInt("SERVIDOR", "Nuevo"));
        // A missing key returns the default given.
        Assert.Equal(-4, ini.GetInt("SERVIDOR", "Falta", -4));
    }

    [Fact]
    public void IniFile_ReadsUtf8WithItsMark_AndFallsBackToLatin1()
    {
        using var folder = new TempFolder();
        var utf8 = Path.Combine(folder.Path, "utf8.ini");
        // The same text is written as UTF-8 with a byte-order mark and as Latin-1; both must read
        // back with the accent intact.
        File.WriteAllText(utf8, "[PANTALLA]\nGimnasio=Acción\n", new UTF8Encoding(true));
        var latin1 = Path.Combine(folder.Path, "latin1.ini");
        File.WriteAllBytes(latin1, Encoding.Latin1.GetBytes("[PANTALLA]\nGimnasio=Acción\n"));

        Assert.Equal("Acción", IniFile.Load(utf8).GetString("PANTALLA", "Gimnasio"));
        Assert.Equal("Acción", IniFile.Load(latin1).GetString("PANTALLA", "Gimnasio"));
    }

    [Fact]
    public void MotivationPhrases_ReadTheFile_FallBackToTheirOwn_AndFillTheName()
    {
        using var folder = new TempFolder();
        // A comment line, one phrase with the {nombre} placeholder, and a 71-character line that
        // the loader drops, which leaves one phrase.
        var file = folder.File(MotivationPhrases.FileName, "; comentario\n{nombre}, ¡a darle!\n" + new string('x', 71) + "\n");

        var phrases = MotivationPhrases.Load(file);
        Assert.Equal((true, 1), (phrases.IsCustom, phrases.Count));
        // The name is filled in and the whole phrase upper-cased. A blank name removes the
        // placeholder along with its comma.
        Assert.Equal("ANA, ¡A DARLE!", phrases.Next("ana"));
        Assert.Equal("¡A DARLE!", phrases.Next("  "));

        // A missing file falls back to the built-in phrases, and all their placeholders are filled
        // too.
        var builtIn = MotivationPhrases.Load(Path.Combine(folder.Path, "falta.txt"));
        Assert.False(builtIn.IsCustom);
        Assert.DoesNotContain("{", builtIn.Next("Ana"));
    }

    [Fact]
    public void SpokenNames_UseTheGymsSpellings_SkipInitials_AndExpandAbbreviations()
    {
        // The gym's own spelling takes precedence over the built-in one.
        var names = new SpokenNames([new("Brenda", "Bréndah")]);

        Assert.Equal("Bréndah", names.FirstName("BRENDA RUIZ"));
        // A lone initial is skipped and the built-in spelling is used; 'Ma.' is expanded.
        Assert.Equal("Yénifer", names.FirstName("J. Jennifer López"));
        Assert.Equal("María", names.FirstName("Ma. Guadalupe Pérez"));
        // A 21-letter first word gives an empty name.
        Assert.Equal("", names.FirstName("Abcdefghijklmnopqrstu Pérez"));
        // WrittenFirstName restores accents and title case but uses no spoken spellings.
        Assert.Equal("César", SpokenNames.WrittenFirstName("CESAR LOPEZ"));
        Assert.Equal("Jennifer", SpokenNames.WrittenFirstName("JENNIFER"));
    }

    [Fact]
    public void WeekdayCodes_CountMondayAsZero_AndSundayAsSixOrSeven()
    {
        var monday = new DateTime(2026, 12, 14);
        var sunday = new DateTime(2026, 12, 20);

        Assert.Equal((0, 0), (WeekdayCodes.MySql(monday), WeekdayCodes.Discipline(monday)));
        Assert.Equal((6, 7), (WeekdayCodes.MySql(sunday), WeekdayCodes.Discipline(sunday)));
    }

    [Fact]
    public void VoiceTiming_WaitsAShareOfTheSoundWithinBounds_AndHoldsByRate()
    {
        // The wait is 60% of the sound, so one second gives 600 ms. Half a second falls under
        // MinDelay and three seconds go over MaxDelay, so both are clamped, and an unknown length
        // uses DefaultDelay.
        Assert.Equal(TimeSpan.FromMilliseconds(600), VoiceTiming.DelayAfter(TimeSpan.FromSeconds(1)));
        Assert.Equal(VoiceTiming.MinDelay, VoiceTiming.DelayAfter(TimeSpan.FromMilliseconds(500)));
        Assert.Equal(VoiceTiming.MaxDelay, VoiceTiming.DelayAfter(TimeSpan.FromSeconds(3)));
        Assert.Equal(VoiceTiming.DefaultDelay, VoiceTiming.DelayAfter(null));
        // A rate of 0 holds for 7 seconds, and a negative rate is clamped to MaxHold.
        Assert.Equal(TimeSpan.FromMilliseconds(7000), VoiceTiming.HoldFor(0));
        Assert.Equal(VoiceTiming.MaxHold, VoiceTiming.HoldFor(-10));
    }
}
