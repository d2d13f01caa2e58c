using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            sample = Path.Combine(program.Folder, "sample.json");
            image = Path.Combine(program.Folder, "logo.png");
            File.WriteAllText(image, string.Empty);
        }

        private string Command(object command)
        {
            int printed = program.Output.Length;
            Assert.Equal("ok", program.Send(JsonConvert.SerializeObject(command)));
            return program.Output.Substring(printed);
        }

        private string Load(string path)
        {
            return Command(new { command = "LOAD", path });
        }

        private string Cue(string uid, string scene = "LowerThird", bool waitforexecute = false, int channel = 1)
        {
            var fields = new[] { Field("Title", "Hello"), Field("Logo", image) };
            return Command(new { command = "CUE", uid, channel, type = "", waitforexecute, scene = new[] { new { name = scene, fields } } });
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
            Assert.Matches("project closed\n.*project \"" + Regex.Escape(copy) + "\" loaded with 2 scenes\n" +
                ".*group \\d+ \"EVRIVIK\" deleted\n.*group \\d+ \"EVRIVIK\" made", Load(copy));

            Assert.Empty(Load(Path.Combine(program.Folder, "missing.json")));
        }

        [Fact]
        public void Cue_OneScene_FillsCuesAndPutsTheTakeItemOnAir()
        {
            Load(sample);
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

            string waiting = Cue("u1w", waitforexecute: true);
            Assert.Contains("\"u1w\" cued", waiting);
            Assert.DoesNotContain("online", waiting);

            Assert.DoesNotContain("take item", Cue("u1x", scene: "NoSuchScene"));
        }

        [Fact]
        public void Execute_PutsACuedTakeItemOnAir()
        {
            Load(sample);
            Cue("u3", waitforexecute: true);
            Assert.Matches("take item \\d+ \"u3\" online on output 0", Command(new { command = "EXECUTE", uid = "u3" }));
        }

        [Fact]
        public void Update_SetsTheTextOfACuedAndOfAnOnlineTakeItem()
        {
            Load(sample);
            var update = new { command = "UPDATE", uid = "u4", fields = new[] { Field("Title", "Bye") } };

            Cue("u4", waitforexecute: true);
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
            Assert.Matches("take item \\d+ \"u6\" offline", Command(new { command = "SETOFFLINE", uid = "u6" }));
        }

        [Fact]
        public void Cleanup_DeletesTakeItemsOffAirWithTheirMaterialsAndKeepsCuedAndOnlineOnes()
        {
            Load(sample);
            Cue("u7", waitforexecute: true);
            Cue("u8");
            Cue("u9");
            Command(new { command = "SETOFFLINE", uid = "u9" });

            program.WaitFor(() => Regex.IsMatch(program.Output, "take item \\d+ \"u9\" deleted\nengine: material \"EVRIVIK_MAT_u9_\\d+\" deleted"));
            Assert.DoesNotContain("\"u7\" deleted", program.Output);
            Assert.DoesNotContain("\"u8\" deleted", program.Output);
        }
    }
}
