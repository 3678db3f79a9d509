/*
 * Ranks candidate threads by how closely their titles match an original title and drops the weak
 * matches. Titles are normalized by removing digits, spaces and one fixed word before the shared
 * normalization. They are then scored by a trigram overlap that is penalized for position shifts
 * and for three keywords present in only one of the two titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixrodor.Providers.FilterStrategies
{
    class SimilarTitleFilter : FilterStrategy
    {
        private readonly Service service;
        private readonly string original;

        private static string NormalizeText(string s)
        {
            var sb = new StringBuilder(s);
            // 数字は全部除去。
            sb.Replace('0', ' ').Replace('０', ' ');
            sb.Replace('1', ' ').Replace('１', ' ');
            sb.Replace('2', ' ').Replace('２', ' ');
            sb.Replace('3', ' ').Replace('３', ' ');
            sb.Replace('4', ' ').Replace('４', ' ');
            sb.Replace('5', ' ').Replace('５', ' ');
            sb.Replace('6', ' ').Replace('６', ' ');
            sb.Replace('7', ' ').Replace('７', ' ');
            sb.Replace('8', ' ').Replace('８', ' ');
            sb.Replace('9', ' ').Replace('９', ' ');
            sb.Replace(" ", "").Replace("　", ""); // スペースは除去。

            sb.Replace("修正", "");

            return FilterUtility.NormalizeText(sb.ToString());
        }

        public SimilarTitleFilter(Service service, string original)
        {
            this.service = service;
            this.original = original;
        }

        public override IEnumerable<MonitoringArticle> FilterArticles(IEnumerable<MonitoringArticle> next)
        {
            string title = NormalizeText(this.original);

            // スレのレス数を考慮したペナルティは今はひとまず考慮せず。
            var scores = next.Select(a => new { reference = a, similarity = calcSimilarity(title, NormalizeText(a.Title)) })
                .OrderByDescending(item => item.similarity).ToList();

            // With two or more candidates, the threshold is 90% of the score of the best-scoring
            // thread whose last comment number is below 95% of the service limit. For example, a
            // limit of 1000 gives redzone 950, and a best score of 0.8 below it removes everything
            // under 0.72. If every candidate is at or past the red zone, th stays 0.
            if (scores.Count >= 2) {
                double th = 0;
                int redzone = this.service.CommentCountLimit * 95 / 100;
                var best = scores.FirstOrDefault(item => item.reference.LastCommentNumber < redzone);
                if (best != null) {
                    th = best.similarity * 0.9;
                }
                scores.RemoveAll(item => item.similarity < th);
            }

            return scores.Select(item => item.reference);
        }


        private static double calcSimilarity(string original, string value)
        {
            return (calcNgramSimilarity(original, value) * getSpecialFactor(original, value));
        }

        private static double calcCrossSimilarity(string s1, string s2)
        {
            return (calcNgramSimilarity(s1, s2) * calcNgramSimilarity(s2, s1));
        }

        /// <summary>
        /// Each trigram of original found in value adds 1 minus its offset shift divided by value's
        /// length, and the sum is divided by the trigram count of original, at least 1. Example:
        /// "abcd" against "xabcd" has trigrams abc and bcd, each shifted by 1 over length 5, giving
        /// (2 - 0.4) / 2 = 0.8.
        /// </summary>
        private static double calcNgramSimilarity(string original, string value)
        {
            int len = 0;
            double diff = 0;
            foreach (var grammer in ToNgram(original, 3)) {
                int offset = value.IndexOf(grammer);
                if (offset >= 0) {
                    len++;
                    int originalOffset = original.IndexOf(grammer);
                    diff += ((double)Math.Abs(offset - originalOffset) / value.Length);
                }
            }
            return (len - diff) / Math.Max(1, original.Length - 2);
        }

        private static double getSpecialFactor(string original, string value)
        {
            // スレを引っ張る能力を強化。類似記事を変に扱わないように補正。
            double factor = 1;
            factor *= getFactorIfExistKeyword(original, value, "専用");
            factor *= getFactorIfExistKeyword(original, value, "またーり");
            factor *= getFactorIfExistKeyword(original, value, "ｓａｇｅ");
            return factor;
        }

        /// <summary>
        /// Returns 0.8 when only one of the two titles contains the keyword and 1 otherwise, so
        /// each such mismatch cuts the score by a fifth.
        /// </summary>
        private static double getFactorIfExistKeyword(string s1, string s2, string keyword)
        {
            bool e1 = s1.Contains(keyword);
            bool e2 = s2.Contains(keyword);
            if (e1 == e2) return 1;
            return 0.8;
        }

        /// <summary>
        /// A string shorter than n yields no grams, so such a title scores 0 against everything.
        /// </summary>
        private static IEnumerable<string> ToNgram(string s, int n)
        {
            for (int i = 0; i <= s.Length - n; i++)
                yield return s.Substring(i, n);
        }
    }
}
