using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace evrivik_xpression_interface.Tests
{
    /// <summary>The program started with the engine stand-in of stubs/XPressionStub.</summary>
    public class ProgramWithEngine : RunningProgram
    {
        public ProgramWithEngine() : base(engine: "XPressionStub.Engine, XPressionStub") { }
    }

    /// <summary>
    /// The client commands, through the program's own handling, on the engine stand-in; each test reads
    /// what the stand-in printed while the program handled a command.
    /// </summary>
    public class EngineCommandTests : IClassFixture<ProgramWithEngine>
    {
        private readonly RunningProgram program;
        private readonly string sample;
        private readonly string image;

        public EngineCommandTests(ProgramWithEngine program)
        {
            this.program = program;
            // sample.json in the program's folder is the project the tests load; the Load test's
            // count of 2 scenes shows it holds the two scenes the cues use, LowerThird and Ticker.
            sample = Path.Combine(program.Folder, "sample.json");
            image = Path.Combine(program.Folder, "logo.png");
            File.WriteAllText(image, string.Empty);
        }

        private string Command(object command)
        {
            // The output's length before the send marks where this command's text begins;
            // Substring returns everything printed after it by the time the reply came back.
            int printed = program.Output.Length;
            Assert.Equal("ok", program.Send(JsonConvert.SerializeObject(command)));
            return program.Output.Substring(printed);
        }

        private string Command(string command, string uid)
        {
            return Command(new { command, uid });
        }

        private string Load(string path)
        {
            return Command(new { command = "LOAD", path });
        }

        private string Cue(string uid, string scene = "LowerThird", bool waitforexecute = false, int channel = 1)
        {
            // Each field is a one-entry dictionary, so the JSON reads like
            // {"name":"LowerThird","fields":[{"Title":"Hello"},{"Logo":"...logo.png"}]}. Title is
            // set as text, while the Logo path ends up as a material's Texture2D shader file.
            var fields = new[] { Field("Title", "Hello"), Field("Logo", image) };
            return Command(new { command = "CUE", uid, channel, waitforexecute, scene = new[] { new { name = scene, fields } } });
        }

        private string CueGroup(string uid, string type, string duration = "10")
        {
            var scene = new[]
            {
                new { name = "LowerThird", fields = new[] { Field("Title", "Hello") } },
                new { name = "Ticker", fields = new[] { Field("Line", "News") } }
            };
            // Two scenes under one uid make the program build a group. The duration goes as a
            // string, and an empty one is sent below to provoke an error.
            return Command(new { command = "CUE", uid, channel = 1, type, duration, scene });
        }

        private static Dictionary<string, string> Field(string name, string value)
        {
            return new Dictionary<string, string> { { name, value } };
        }

        [Fact]
        public void Load_MakesTheProjectActiveAndSetsUpTheEvrivikGroupAnew()
        {
            string copy = Path.Combine(program.Folder, "copy.json");
            File.Copy(sample, copy, true);
            // Since "." does not match a newline, each ".*" after "\n" only takes up the "engine:
            // " prefix, so four lines must come in a row: close, load, delete of the old EVRIVIK
            // group, make of a new one. Regex.Escape keeps the path's backslashes literal.
            Assert.Matches("project closed\n.*project \"" + Regex.Escape(copy) + "\" loaded with 2 scenes\n" +
                ".*group \\d+ \"EVRIVIK\" deleted\n.*group \\d+ \"EVRIVIK\" made", Load(copy));

            // A missing file must print nothing at all, so even CloseProject, which always prints,
            // must not run; the reply must still be "ok", since Load goes through Command.
            Assert.Empty(Load(Path.Combine(program.Folder, "missing.json")));
        }

        [Fact]
        public void Cue_OneScene_FillsCuesAndPutsTheTakeItemOnAir()
        {
            Load(sample);
            // \1 ties every line to the same take item ID and \2 to the generated material name.
            // Channel 2 lands on output 1: channels count from 1 and outputs from 0.
            Assert.Matches(string.Join("\nengine: ",
                "take item (\\d+) of scene \"LowerThird\" made in group \"EVRIVIK\"",
                "take item \\1 named \"u1\"",
                "take item \\1 \"u1\" on output 1",
                "\"LowerThird\" object \"Title\" text \"Hello\"",
                "material \"(EVRIVIK_MAT_u1_\\d+)\" made",
                "material \"\\2\" has a Texture2D shader on \"" + Regex.Escape(image) + "\"",
                "\"LowerThird\" object \"Logo\" material \"\\2\"",
                "take item \\1 \"u1\" cued",
                "take item \\1 \"u1\" online on output 1"), Cue("u1", channel: 2));

            // With waitforexecute the item is cued but not put online.
            string waiting = Cue("u1w", waitforexecute: true);
            Assert.Contains("\"u1w\" cued", waiting);
            Assert.DoesNotContain("online", waiting);

            // An unknown scene makes no take item at all, yet the reply is still "ok".
            Assert.DoesNotContain("take item", Cue("u1x", scene: "NoSuchScene"));
        }

        [Fact]
        public void Execute_PutsACuedTakeItemOnAir()
        {
            Load(sample);
            Cue("u3", waitforexecute: true);
            // Cue used the default channel 1, so the item goes online on output 0.
            Assert.Matches("take item \\d+ \"u3\" online on output 0", Command("EXECUTE", "u3"));
        }

        [Fact]
        public void Update_SetsTheTextOfACuedAndOfAnOnlineTakeItem()
        {
            Load(sample);
            var update = new { command = "UPDATE", uid = "u4", fields = new[] { Field("Title", "Bye") } };

            Cue("u4", waitforexecute: true);
            // For an item only cued, the text is set and the item is cued again right after; for
            // the online one below, the text changes with no new cue.
            Assert.Matches("\"LowerThird\" object \"Title\" text \"Bye\"\nengine: take item \\d+ \"u4\" cued", Command(update));

            Cue("u4");
            string online = Command(update);
            Assert.Contains("\"LowerThird\" object \"Title\" text \"Bye\"", online);
            Assert.DoesNotContain("cued", online);
        }

        [Fact]
        public void SetOffline_TakesAnOnlineTakeItemOffAir()
        {
            Load(sample);
            Cue("u6");
            Assert.Matches("take item \\d+ \"u6\" offline", Command("SETOFFLINE", "u6"));
        }

        [Fact]
        public void Cleanup_DeletesTakeItemsOffAirWithTheirMaterialsAndKeepsCuedAndOnlineOnes()
        {
            Load(sample);
            // u7 waits for execute, u91 stays online and only u9 is taken off air, so only u9's
            // take item and material may be cleaned up.
            Cue("u7", waitforexecute: true);
            Cue("u91");
            Cue("u9");
            Command("SETOFFLINE", "u9");

            // u91's material comes first in the engine's list: it must not be deleted between u9's item and material
            program.WaitFor(() => Regex.IsMatch(program.Output, "take item \\d+ \"u9\" deleted\nengine: material \"EVRIVIK_MAT_u9_\\d+\" deleted"));
            Assert.DoesNotContain("\"u7\" deleted", program.Output);
            Assert.DoesNotContain("\"u91\" deleted", program.Output);
        }

        [Fact]
        public void Cue_SeveralScenes_BuildsAGroupWhoseModeFollowsTheType()
        {
            Load(sample);
            // ROLL gives gm_RollCrawl with ge_Roll, and the duration "10" gives Duration 10,
            // followed by Seconds 30 and FrameBufferIndex 0 for channel 1. Each take item is named
            // after the uid, and no cue or output line comes between them.
            Assert.Matches(string.Join("\nengine: ",
                "group (\\d+) \"EVRIVIK_g1\" made",
                "group \\1 \"EVRIVIK_g1\" Mode gm_RollCrawl",
                "group \\1 \"EVRIVIK_g1\" Effect ge_Roll",
                "group \\1 \"EVRIVIK_g1\" Duration 10",
                "group \\1 \"EVRIVIK_g1\" Seconds 30",
                "group \\1 \"EVRIVIK_g1\" FrameBufferIndex 0",
                "take item (\\d+) of scene \"LowerThird\" made in group \"EVRIVIK_g1\"",
                "take item \\2 named \"g1\"",
                "\"LowerThird\" object \"Title\" text \"Hello\"",
                "take item (\\d+) of scene \"Ticker\" made in group \"EVRIVIK_g1\"",
                "take item \\3 named \"g1\"",
                "\"Ticker\" object \"Line\" text \"News\""), CueGroup("g1", "ROLL"));
            // SCROLL keeps gm_RollCrawl but sets ge_Crawl; ".*" skips the group's ID and name on
            // the Effect line.
            Assert.Matches("Mode gm_RollCrawl\nengine: .*Effect ge_Crawl", CueGroup("g2", "SCROLL"));
            // CUT switches to gm_Timed, and the next line sets ItemTiming to it_PerGroup.
            Assert.Matches("Mode gm_Timed\nengine: .*ItemTiming it_PerGroup", CueGroup("g3", "CUT"));

            // An empty duration still gets the reply "ok", but the program writes an Error log
            // entry naming the uid, which WaitFor polls for.
            CueGroup("g4", "ROLL", duration: "");
            program.WaitFor(() => program.Log("Error").Contains("\"uid\":\"g4\""));
        }

        [Fact]
        public void ExecuteAndSetOffline_OfAUidCuedWithSeveralScenes_ReachItsGroup()
        {
            Load(sample);
            CueGroup("g5", "ROLL");
            // A uid cued with several scenes resolves to its group, named EVRIVIK_ plus the uid,
            // so EXECUTE and SETOFFLINE act on that group.
            Assert.Matches("group \\d+ \"EVRIVIK_g5\" online", Command("EXECUTE", "g5"));
            Assert.Matches("group \\d+ \"EVRIVIK_g5\" offline", Command("SETOFFLINE", "g5"));
        }

        [Fact]
        public void Cleanup_DeletesGroupsTakenOffAirAndKeepsOnlineOnesAndThoseWaitingForExecute()
        {
            Load(sample);
            // g6 goes online and then offline, g7 stays online and g8 is only cued. Only g6 may be
            // deleted, and g8 must still go online afterwards.
            CueGroup("g6", "ROLL");
            CueGroup("g7", "ROLL");
            CueGroup("g8", "ROLL");
            Command("EXECUTE", "g6");
            Command("EXECUTE", "g7");
            Command("SETOFFLINE", "g6");

            program.WaitFor(() => Regex.IsMatch(program.Output, "group \\d+ \"EVRIVIK_g6\" deleted"));
            Assert.DoesNotContain("\"EVRIVIK_g7\" deleted", program.Output);
            Assert.DoesNotContain("\"EVRIVIK_g8\" deleted", program.Output);
            Assert.Matches("group \\d+ \"EVRIVIK_g8\" online", Command("EXECUTE", "g8"));
        }
    }
}
