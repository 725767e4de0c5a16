/*
 * Tests decoding end to end by painting save codes into in-memory pictures, writing them out as
 * TGA files through Screenshot.Write and decoding them back with TgaImage and
 * WarcraftScreenshotDecoder. The Decode helper does that round trip, so a test can paint more onto
 * the same picture and decode again. The plugin test compiles throwaway assemblies, reloads the
 * registry and reads the static Told list, which the nested plugin classes fill when the decoder
 * calls them.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

namespace WarcraftScreenshotReader.Tests {
    // One class, so its tests run one after another: the plugin registry is shared.
    public class WarcraftScreenshotReaderTests {
        [Fact]
        public void DecodesTheCodeInAScreenshotFile() {
            // The code holds 'U', which the character table once lacked.
            Color[,] picture = Screenshot.New();
            // The checksum character follows the code but is left out of the decoded result, as
            // the assertion shows.
            Screenshot.Paint(picture, 20, 10, "SaveU-9 z" + Screenshot.Checksum("SaveU-9 z"));

            bool valid;
            Assert.Equal("SaveU-9 z", Decode(picture, out valid));
            Assert.True(valid);
        }

        [Fact]
        public void ReadsACodeOverTwoRows() {
            Color[,] picture = Screenshot.New();
            // The checksum is taken over the joined text "firstsecond" yet appended only to the
            // second string, and the decoder must return the joined text.
            Screenshot.Paint(picture, 20, 10, "first", "second" + Screenshot.Checksum("firstsecond"));

            bool valid;
            Assert.Equal("firstsecond", Decode(picture, out valid));
            Assert.True(valid);
        }

        [Fact]
        public void AWrongChecksumIsNotValidAndALaterCodeIsStillFound() {
            Color[,] picture = Screenshot.New();
            // The checksum of "abc" is 'x', not 'd'.
            Screenshot.Paint(picture, 20, 10, "abcd");

            bool valid;
            // A failed checksum gives null, not the bad text, along with valid set to false.
            Assert.Null(Decode(picture, out valid));
            Assert.False(valid);

            // Painted lower in the same picture as the bad code, so the decoder has to look past
            // the first failure to find it.
            Screenshot.Paint(picture, 20, 70, "later" + Screenshot.Checksum("later"));
            Assert.Equal("later", Decode(picture, out valid));
            Assert.True(valid);
        }

        /// <summary>
        /// Covers both row orders at 24 bits and the 32-bit layout with its ignored alpha byte.
        /// </summary>
        [Theory]
        [InlineData(24, false)]
        [InlineData(24, true)]
        [InlineData(32, false)]
        public void ReadsThePixelsAsPainted(int pixelDepth, bool topDown) {
            Color[,] picture = Screenshot.New();
            Screenshot.Paint(picture, 20, 10, "pixels");

            TgaImage image = new TgaImage(Screenshot.Write(picture, pixelDepth, topDown));
            // Every pixel is compared by ARGB value, so a flipped row or swapped channel fails at
            // the first mismatch.
            for (int y = 0; y < picture.GetLength(1); ++y)
                for (int x = 0; x < picture.GetLength(0); ++x)
                    Assert.Equal(picture[x, y].ToArgb(), image.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void RefusesUnsupportedOrShortFiles() {
            // One valid file is broken step by step; each step restores the byte changed before,
            // so only one fault is present at a time.
            string fileName = Screenshot.Write(Screenshot.New());
            byte[] data = File.ReadAllBytes(fileName);

            data[2] = 10;
            File.WriteAllBytes(fileName, data);
            Assert.Contains("type 10", Assert.Throws<NotSupportedException>(() => new TgaImage(fileName)).Message);

            data[2] = 2;
            data[16] = 16;
            File.WriteAllBytes(fileName, data);
            Assert.Contains("16 bits", Assert.Throws<NotSupportedException>(() => new TgaImage(fileName)).Message);

            data[16] = 24;
            // Dropping the last byte leaves the pixel data one byte short, which trips the length
            // check rather than a header check.
            File.WriteAllBytes(fileName, data.Take(data.Length - 1).ToArray());
            Assert.Throws<EndOfStreamException>(() => new TgaImage(fileName));
        }

        [Fact]
        public void PluginsAreToldEachDecodedCode() {
            Color[,] picture = Screenshot.New();
            Screenshot.Paint(picture, 20, 10, "plugin" + Screenshot.Checksum("plugin"));

            // A library whose dependency is gone, and UncreatablePlugin below, are passed over.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // Library.dll references Dependency.dll; deleting the dependency after compiling
            // leaves Derived without its base type.
            CompilerParameters dependency = new CompilerParameters { OutputAssembly = Path.Combine(folder, "Dependency.dll") };
            CompilerParameters library = new CompilerParameters(new[] { dependency.OutputAssembly }, Path.Combine(folder, "Library.dll"));
            using (CSharpCodeProvider compiler = new CSharpCodeProvider()) {
                compiler.CompileAssemblyFromSource(dependency, "public class Base {}");
                compiler.CompileAssemblyFromSource(library, "public class Derived : Base {}");
            }
            File.Delete(dependency.OutputAssembly);
            // LoadFrom still works with the dependency gone, because references are resolved only
            // when a type needs them.
            Assembly.LoadFrom(library.OutputAssembly);
            WarcraftScreenshotDecoder.ReloadPlugins();
            // Other tests decode too and may already have added entries; clearing after the reload
            // keeps only this test's calls.
            Told.Clear();

            bool valid;
            Decode(picture, out valid);

            // ThrowingPlugin, declared first, is told first; its exception does not stop the other.
            Assert.Equal(new[] { "ThrowingPlugin plugin", "RecordingPlugin plugin" }, Told);
        }

        [Fact]
        public void MainFormShowsTheCodeOfTheOpenedScreenshot() {
            Color[,] picture = Screenshot.New();
            Screenshot.Paint(picture, 20, 10, "window" + Screenshot.Checksum("window"));

            using (MainForm form = new MainForm()) {
                form.OpenScreenshot(Screenshot.Write(picture));
                Assert.Equal("window", form.Controls.OfType<TextBox>().Single().Text);
            }
        }

        private static string Decode(Color[,] picture, out bool valid) {
            return WarcraftScreenshotDecoder.Decode(new TgaImage(Screenshot.Write(picture)), out valid);
        }

        /// <summary>
        /// Static so that plugin instances created by the decoder, not by the tests, can report
        /// into it.
        /// </summary>
        private static readonly List<string> Told = new List<string>();

        public class ThrowingPlugin : IDecoderPlugin {
            public void ScreenshotDecoded(string code) {
                Told.Add("ThrowingPlugin " + code);
                // Records before throwing, so the list shows it was called even though it failed.
                throw new InvalidOperationException("A failing plugin.");
            }
        }

        public class UncreatablePlugin : IDecoderPlugin {
            /// <summary>
            /// Having no parameterless constructor is what makes this type uncreatable.
            /// </summary>
            public UncreatablePlugin(string name) {}
            public void ScreenshotDecoded(string code) {}
        }

        public class RecordingPlugin : IDecoderPlugin {
            public void ScreenshotDecoded(string code) {
                Told.Add("RecordingPlugin " + code);
            }
        }
    }
}
