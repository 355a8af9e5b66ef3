/*
 * Fuzzy phrase matching by Levenshtein edit distance. LDByPhrase slides a window as wide as the
 * search phrase's word count across the source text. It scores each window with Compute and
 * returns the lowest distance, along with the best window and other near matches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Obvetro.Workflow.AppService
{
    public class SearchUtils
    {
        /// <summary>
        /// Splits on runs of non-word characters, so punctuation and whitespace both act as
        /// separators.
        /// </summary>
        private static Regex wordmatcher = new Regex(@"\W+", RegexOptions.Compiled);

        public static int LDByPhrase(string searchprhase, string sourcetext,out string closestmatch,out List<string> possiblematches)
        {
            closestmatch = string.Empty;
            possiblematches = new List<string>();
            // Stays int.MaxValue, with closestmatch empty, when the source has fewer words than
            // the phrase.
            int best_score = int.MaxValue;
            
            var sourcewords = wordmatcher.Split(sourcetext).Where((v) => {return v!=""; }).ToArray();
            var numsearchwords = wordmatcher.Split(searchprhase.Trim()).Where((v) => { return v != ""; }).Count();

            for (int i = 0; i < sourcewords.Length; i++)
            {
                // Example: the phrase 'red car' in the source 'a red cat' gives the windows 'a
                // red' and 'red cat', and 'red cat' wins with distance 1.
                if(i+numsearchwords-1 < sourcewords.Length)
                {
                    var sb = new StringBuilder();
                    for (int j = 0; j < numsearchwords; j++)
                    {
                        sb.Append(sourcewords[i+j].ToString().TrimEnd() + " ");
                    }
                    string candidatephrase = sb.ToString().Trim();
                    int ld = Compute(searchprhase, candidatephrase);
                    if (ld < best_score)
                    {
                        best_score = ld;
                        closestmatch = candidatephrase;
                    }
                    else
                    {
                        // A window that does not beat the current best is kept as a possible match
                        // when its distance is under 60% of its length; 2 edits over 8 characters
                        // gives 0.25. Windows that were the best when scored are not added.
                        if( (((double)ld)/candidatephrase.Length) < 0.6 && possiblematches.IndexOf(candidatephrase) == -1)
                            possiblematches.Add(candidatephrase);
                    }
                }
            }

            return best_score;
        }

        public static int Compute(string s,string t)
        {
            s = s.ToLowerInvariant().Trim();
            // Pairs of consecutive spaces are removed from t only, and the comparison ignores
            // case.
            t = t.ToLowerInvariant().Trim().Replace("  ", "");
            int n = s.Length;
            int m = t.Length;
            // d[i, j] holds the edit distance between the first i characters of s and the first j
            // characters of t; 'kitten' and 'sitting' end at 3.
            int[,] d = new int[n + 1, m + 1];

            // Step 1
            if (n == 0)
            {
                return m;
            }

            if (m == 0)
            {
                return n;
            }

            // Step 2
            for (int i = 0; i <= n; d[i, 0] = i++) ;

            for (int j = 0; j <= m; d[0, j] = j++) ;

            // Step 3
            for (int i = 1; i <= n; i++)
            {
                //Step 4
                for (int j = 1; j <= m; j++)
                {
                    // Step 5
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;

                    // Step 6
                    d[i, j] = Math.Min(
                        Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + cost);

                }
            }
            // Step 7
            return d[n, m];
        }

    }
}
