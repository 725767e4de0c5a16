/*
 * Finds and reads a colour code in a screenshot. Decode scans every fifth pixel row for three
 * white runs that start at equal spacing, which give the code's origin and symbol pitch.
 * ParseMessage reads red, green and blue pixels as base-3 digits, four per character, over up to
 * three lines, and VerifyChecksum checks the last character. The first valid message goes to the
 * plugins created by ReloadPlugins, if it has run, and is returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Text;

namespace WarcraftScreenshotReader {
    public static class WarcraftScreenshotDecoder {
        /// <summary>
        /// Reset and reload plugins.
        /// </summary>
        public static void ReloadPlugins() {
            decoderPlugins = new List<IDecoderPlugin>();

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                Type[] types;
                try {
                    types = assembly.GetTypes();
                } catch (ReflectionTypeLoadException ex) {
                    // A library whose own dependencies cannot be resolved still gives the types that
                    // loaded; the others are null.
                    types = ex.Types;
                }

                foreach (Type type in types) {
                    if (type != null && type.IsClass && !type.IsAbstract && typeof(IDecoderPlugin).IsAssignableFrom(type)) {
                        try {
                            IDecoderPlugin plugin = (IDecoderPlugin) Activator.CreateInstance(type);
                            decoderPlugins.Add(plugin);
                        } catch (Exception ex) {
                            // A plugin that cannot be created, such as one without a parameterless
                            // constructor, is logged and the rest still load.
                            Console.Error.WriteLine(ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the message without its checksum character, or null when no candidate passes the
        /// checksum.
        /// </summary>
        public static string Decode(IImage screenshot, out bool checksumIsValid) {
            for (int y = 0; y < screenshot.Height; y += ScanHeight) {
                // State and edges are reset per row, so the three bars must share a row.
                ReaderState state = ReaderState.ExpectingWhite;
                int[] edgeLocations = new int[BarCount];

                for (int x = 0; x < screenshot.Width; ++x) {
                    Color pixel = screenshot.GetPixel(x, y);
                    bool isWhite = pixel.R >= MinIntensity && pixel.G >= MinIntensity && pixel.B >= MinIntensity;

                    // Only a white run's first pixel records an edge, so edgeLocations holds the
                    // starts of the last three runs, with zeros until then.
                    if (isWhite && state == ReaderState.ExpectingWhite) {
                        state = ReaderState.ExpectingOther;
                        Array.Copy(edgeLocations, 1, edgeLocations, 0, edgeLocations.Length - 1);
                        edgeLocations[edgeLocations.Length - 1] = x;

                        bool distanceIsConsistent = true;
                        // Example: runs at 10, 22 and 34 give 12; a white pixel at x = 0 on a
                        // fresh row gives 0, 0, 0, which is equal but rejected below.
                        int expectedDistance = edgeLocations[1] - edgeLocations[0];
                        for (int i = 2; i < edgeLocations.Length; ++i) {
                            if (edgeLocations[i] - edgeLocations[i - 1] != expectedDistance) {
                                distanceIsConsistent = false;
                                break;
                            }
                        }

                        if (!distanceIsConsistent || expectedDistance <= 0) {
                            continue;
                        }

                        // The origin is the first bar's start, 10 in the example; lines are 20
                        // pixels apart.
                        string decoded = Decode(screenshot, new Point(x - expectedDistance * (BarCount - 1), y),
                            new Size(expectedDistance, DefaultVerticalSpacing), out checksumIsValid);
                        // On a failed checksum the scan goes on with the current edges.
                        if (!checksumIsValid) {
                            continue;
                        }

                        CodeDecoded(decoded);
                        return decoded;
                    }

                    if (!isWhite && state == ReaderState.ExpectingOther) {
                        state = ReaderState.ExpectingWhite;
                    }
                }
            }

            checksumIsValid = false;
            return null;
        }

        /// <summary>
        /// An exception from one plugin is logged and the rest are still called.
        /// </summary>
        private static void CodeDecoded(string decoded) {
            if (decoderPlugins != null) {
                foreach (IDecoderPlugin plugin in decoderPlugins) {
                    try {
                        plugin.ScreenshotDecoded(decoded);
                    } catch (Exception ex) {
                        Console.Error.WriteLine(ex);
                    }
                }
            }
        }

        private static string Decode(IImage screenshot, Point startLocation, Size symbolSpacing, out bool checksumIsValid) {
            string message = ParseMessage(screenshot, startLocation, symbolSpacing);
            checksumIsValid = VerifyChecksum(message);

            return message.Length > 0 ? message.Substring(0, message.Length-1) : string.Empty;
        }

        /// <summary>
        /// Valid when the last character's table index equals the sum of the earlier indexes modulo
        /// 64, the table length: "ab" sums 10 + 11 = 21, so "abl" passes.
        /// </summary>
        private static bool VerifyChecksum(string message) {
            if (string.IsNullOrEmpty(message) || message.Length == 1)
                return false;

            int expectedChecksum = CharCode(message[message.Length - 1]);
            int calculatedChecksum = 0;

            for (int i = 0; i < message.Length - 1; ++i)
                calculatedChecksum += CharCode(message[i]);

            return calculatedChecksum % CharacterTable.Length == expectedChecksum;
        }

        /// <summary>
        /// Returns -1 for a character outside the table.
        /// </summary>
        private static int CharCode(char chr) {
            return Array.IndexOf(CharacterTableArray, chr);
        }

        /// <summary>
        /// Digits are read most significant first: red, green, blue, red gives ((0*3+1)*3+2)*3+0 =
        /// 15, which is 'f'; codes from 64 to 80 are dropped.
        /// </summary>
        private static string ParseMessage(IImage screenshot, Point startLocation, Size symbolSpacing) {
            StringBuilder stringBuilder = new StringBuilder();

            int y = startLocation.Y;
            // Only the first line skips the three bars; later lines start at the first bar's
            // column.
            int x = startLocation.X + SymbolsToSkip * symbolSpacing.Width;

            int symbolsReadForThisCharacter = 0;
            int code = 0;

            // Reads at most three lines, at offsets 0, 20 and 40 with the default spacing.
            while (y < screenshot.Height && (y - startLocation.Y) / symbolSpacing.Height < MaxLines) {
                Symbol symbol = ReadSymbol(screenshot, x, y);

                if (symbol != Symbol.Invalid) {
                    code = code * Base + (int) symbol;
                    x += symbolSpacing.Width;

                    if (++symbolsReadForThisCharacter == SymbolsPerCharacter) {
                        if (code < CharacterTable.Length)
                            stringBuilder.Append(CharacterTable[code]);
                        symbolsReadForThisCharacter = 0;
                        code = 0;
                    }
                } else {
                    // A non-symbol pixel or the right edge ends the line; digits already read for
                    // a character carry over.
                    x = startLocation.X;
                    y += symbolSpacing.Height;
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Red is tested first, so white or any pixel with red above 127 reads as red.
        /// </summary>
        private static Symbol ReadSymbol(IImage screenshot, int cx, int cy) {
            if (cx >= screenshot.Width)
                return Symbol.Invalid;

            Color color = screenshot.GetPixel(cx, cy);

            if (color.R > 127)
                return Symbol.Red;

            if (color.G > 127)
                return Symbol.Green;

            if (color.B > 127)
                return Symbol.Blue;

            return Symbol.Invalid;
        }

        private static readonly char[] CharacterTableArray = CharacterTable.ToCharArray();

        private const string CharacterTable = "1234567890abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ- ";
        private const int Base = 3;
        private const int SymbolsPerCharacter = 4;
        private const int MaxLines = 3;
        private const int CharactersPerRow = 51;
        private const int SymbolsToSkip = 3;
        /// <summary>
        /// Only every fifth pixel row is searched for the bars.
        /// </summary>
        private const int ScanHeight = 5;
        private const byte MinIntensity = 178;
        private const int BarCount = 3;
        private const int DefaultVerticalSpacing = 20;

        private enum ReaderState {
            ExpectingWhite = 0,
            ExpectingOther = 1
        }

        private enum Symbol {
            Invalid = -1,
            Red = 0,
            Green = 1,
            Blue = 2
        }

        /// <summary>
        /// Stays null until ReloadPlugins runs.
        /// </summary>
        private static IList<IDecoderPlugin> decoderPlugins;
    }
}
