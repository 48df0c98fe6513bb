/*
 * Orders tag strings naturally by splitting each one into runs of letters and runs of digits and
 * turning every run into an integer. Compare checks these integer lists position by position, then
 * by length, then with a case-insensitive string comparison. As a result, numeric parts sort by
 * value rather than as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FENVALIN.Lib
{
        public class TagComparer : IComparer<string>
        {
                /// <summary>
                /// Each match is one run of ASCII letters or one run of digits. Any other character
                /// only separates runs, so "2-a" and "2a" give the same values.
                /// </summary>
                static Regex __tagSectionRegex = new Regex("((?:[a-zA-Z]+)|(?:[0-9]+))");

                public static int[] GetValues(string tag)
                {
                        // A digit run too large for Int32 fails TryParse and is dropped, so the
                        // array can be shorter than the number of runs. A null tag throws inside
                        // Matches.
                        int[] returnVal = __tagSectionRegex.Matches(tag)
                                .OfType<Match>()
                                .Where(r => r.Groups[1].Success)
                                .Select(r => GetTagSectionValue(r.Groups[1].Value))
                                .Where(r => r.HasValue)
                                .Select(r => r.Value)
                                .ToArray();

                        return returnVal;
                }

                public int Compare(string x, string y)
                {
                        int xPos = 0, yPos = 0;
                        int returnVal = 0;

                        // This causes element tags to be sorted 1 < 1a < 2 < 2a < 2aa 
                        int[] xParts = GetValues(x);
                        int[] yParts = GetValues(y);

                        // "9" gives [9] and "10" gives [10], so 9 sorts first. Letter and digit
                        // runs share one number range, so "A" and "1" both give [1], and only the
                        // final string comparison tells them apart.
                        while (xPos < xParts.Length && yPos < yParts.Length && returnVal == 0)
                        {
                                returnVal = xParts[xPos].CompareTo(yParts[yPos]);
                                xPos++;
                                yPos++;
                        }

                        // string are not the same and one ran out, shorter one wins
                        if (returnVal == 0)
                        {
                                returnVal = xParts.Length.CompareTo(yParts.Length);
                        }

                        // Last Resort is fall back on String comparison
                        if (returnVal == 0)
                        {
                                returnVal = String.Compare(x, y, true);
                        }

                        return returnVal;
                }

                private static int? GetTagSectionValue(string section)
                {
                        // Support Values like A and a
                        if (Char.IsLetter(section[0]))
                        {
                                return ToNumFromAlpha(section);
                        }

                        int iVal;
                        if (Int32.TryParse(section, out iVal))
                        {
                                return iVal;
                        }

                        return null;
                }

                private static int ToNumFromAlpha(string s)
                {
                        int retVal = 0;
                        char[] chars = s.Reverse().ToArray();
                        for (int i = 0; i < chars.Length; i++)
                        {
                                // Counts in bijective base 26 with the last letter as the least
                                // significant digit. "Z" is 26, "AA" is 27, and "AB", reversed to
                                // "BA", gives 2 + 1*26 = 28.
                                retVal += (char.ToUpper(chars[i]) - 'A' + 1) * (int)Math.Pow(26, i);
                        }

                        return retVal;
                }
        }
}
