using System;
using System.Collections.Generic;
using System.Linq;

namespace AcarsLib.Utils
{
    public static class WildcardMatch
    {
        /// <summary>
        /// Code that allows for matching wildcard expressions with '*' and '?' e.g. 3?3W*F
        /// </summary>
        public static bool EqualsWildcard(this string text, string wildcardString)
        {
            var result = true;

            // Bit 1 is set when the pattern has a '?' and bit 2 when it has a '*', giving codes 0
            // to 3.
            byte wildcardCode = 0;
            char[] tPartSeqTmp, wPartSeqTmp;

            var startPos = 0;
            var start = 0;
            var end = 0;
            var positionInText = 0;
            var partsFound = new List<char[]>();

            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(wildcardString)) return false;

            var t = text.ToCharArray();   //represents the expression being compared to the wildcard (the "valid" expression being represented by the wildcard)
            var w = wildcardString.ToCharArray();   //represents the wildcard expression checked against

            if (w.Any(x => x == '?'))
            {//binary 01
                wildcardCode += 1;
            }

            if (w.Any(x => x == '*'))
            {//binary 10
                wildcardCode += 2;
            }

            // Without a '*', a match must be exactly as long as the text, so a length difference
            // fails at once. With one, a text shorter than the pattern's other characters fails.
            if (wildcardCode == 0 || wildcardCode == 1) //if 0 == no wild cards found, if 1 = only '?' wild cards found
            {
                if (t.Length != w.Length)
                {
                    return false;
                }
            }
            else if (t.Length < w.Count(x => x != '*')) return false;

            switch (wildcardCode)
            {
                case (0): //no wild cards
                    result = (text == wildcardString);
                    break;

                case (1): //'?' wild cards only
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (t[i] != w[i] && w[i] != '?')
                        {
                            result = false;
                        }
                    }
                    break;

                case (2): //'*' wild cards only
                    // Compares the characters before the first '*' one by one.
                    for (int i = 0; i < w.Length; i++)
                    {//checks front of strings for static expressions up until wild cards found
                        if (w[i] != '*')
                        {
                            if (w[i] != t[i])
                            {
                                return false;
                            }
                        }
                        else
                        {
                            startPos = i;
                            break;
                        }
                    }

                    for (int i = 0; i < w.Length; i++)
                    {//checks end of strings for static expressions up until wild cards found
                        if (w[w.Length - 1 - i] != '*')
                        {
                            if (w[w.Length - 1 - i] != t[t.Length - 1 - i])
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // end is the number of fixed characters after the last '*'.
                            end = i;
                            break;
                        }
                    }

                    // Copies the middle parts in reverse order, so the pieces between stars are
                    // matched from the end of the text backwards.
                    tPartSeqTmp = new char[t.Length - startPos - end];
                    wPartSeqTmp = new char[w.Length - startPos - end];

                    for (int i = 0; i < tPartSeqTmp.Length; i++)
                    {//removes static expressions
                        tPartSeqTmp[i] = t[t.Length - (i + 1) - end];
                    }

                    for (int i = 0; i < wPartSeqTmp.Length; i++)
                    {//removes static expressions
                        wPartSeqTmp[i] = w[w.Length - (i + 1) - end];
                    }

                    // Splits the reversed middle at each '*'. Text after the final star is never
                    // added, but that is the fixed start, which has already been checked.
                    for (int i = 0; i < wPartSeqTmp.Length; i++)
                    {//finds wild card parts
                        if (wPartSeqTmp[i] == '*')
                        {
                            if (i - start > 0)
                            {
                                char[] tmp = new char[i - start];
                                for (int j = 0; j < tmp.Length; j++)
                                {
                                    tmp[j] = wPartSeqTmp[start + j];
                                }
                                partsFound.Add(tmp);
                            }
                            start = i + 1;
                        }
                    }

                    foreach (char[] x in partsFound)
                    {//checks middle strings to match wild card parts
                        for (int i = 0; i < x.Length; i++)
                        {
                            // Stops with false when the rest of the text is too short to hold what
                            // is left of this piece.
                            if ((x.Length - 1 - i) > (tPartSeqTmp.Length - 1 - positionInText)) { return false; }

                            // On a mismatch it moves one place along the text and restarts this
                            // piece, so each piece is found at its first position in order.
                            if (x[i] != tPartSeqTmp[positionInText + i])
                            {
                                positionInText++;
                                i = -1;
                            }
                            else if (i == x.Length - 1)
                            {
                                positionInText += x.Length;
                            }
                        }
                    }
                    break;

                case (3): //mix of '?' and '*' wild card signs
                    for (int i = 0; i < w.Length; i++)
                    {//checks front of strings for static expressions up until wild cards found
                        if (w[i] != '*')
                        {
                            if (w[i] != t[i] && w[i] != '?')
                            {
                                return false;
                            }
                        }
                        else
                        {
                            startPos = i;
                            break;
                        }
                    }

                    for (int i = 0; i < w.Length; i++)
                    {//checks end of strings for static expressions up until wild cards found
                        if (w[w.Length - 1 - i] != '*')
                        {
                            if (w[w.Length - 1 - i] != t[t.Length - 1 - i] && w[w.Length - 1 - i] != '?')
                            {
                                return false;
                            }
                        }
                        else
                        {
                            end = i;
                            break;
                        }
                    }

                    tPartSeqTmp = new char[t.Length - startPos - end];
                    wPartSeqTmp = new char[w.Length - startPos - end];

                    for (int i = 0; i < tPartSeqTmp.Length; i++)
                    {//removes static expressions
                        tPartSeqTmp[i] = t[t.Length - (i + 1) - end];
                    }

                    for (int i = 0; i < wPartSeqTmp.Length; i++)
                    {//removes static expressions
                        wPartSeqTmp[i] = w[w.Length - (i + 1) - end];
                    }

                    for (int i = 0; i < wPartSeqTmp.Length; i++)
                    {//finds wild card parts
                        if (wPartSeqTmp[i] == '*')
                        {
                            if (i - start > 0)
                            {
                                char[] tmp = new char[i - start];
                                for (int j = 0; j < tmp.Length; j++)
                                {
                                    tmp[j] = wPartSeqTmp[start + j];
                                }
                                partsFound.Add(tmp); ;
                            }
                            start = i + 1;
                        }
                    }

                    foreach (char[] x in partsFound)
                    {//checks middle strings to match wild card parts
                        for (int i = 0; i < x.Length; i++)
                        {
                            if ((x.Length - 1 - i) > (tPartSeqTmp.Length - 1 - positionInText)) { return false; }

                            if (x[i] != '?' && x[i] != tPartSeqTmp[positionInText + i])
                            {
                                positionInText++;
                                i = -1;
                            }
                            else if (i == x.Length - 1)
                            {
                                positionInText += x.Length;
                            }
                        }
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// ignoreCase lower-cases both strings using the current culture before matching.
        /// </summary>
        public static bool EqualsWildcard(this string text, string wildcardString, bool ignoreCase)
        {
            if (!ignoreCase)
            {
                return text.EqualsWildcard(wildcardString);
            }
            return text.ToLower().EqualsWildcard(wildcardString.ToLower());
        }
    }
}
