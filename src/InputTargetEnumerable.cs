/*
 * Reads scrape targets line by line, first from inline text and then from an optional input file,
 * so large inputs are never held in memory whole. Both paths filter lines through NormalizeLine,
 * which trims each line and drops blank lines and lines starting with "#". CountTargets therefore
 * counts exactly the lines that EnumerateTargetBatches yields for the same input. Counting checks
 * the token on every line and reports progress every 1000 lines plus once at the end. Batching is
 * lazy: no reader opens until iteration starts, and the file opens only after the inline text is
 * used up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace DomainBasedEMailScraper
{
    public static class InputTargetEnumerable
    {
        // 作用：迭代式统计有效目标数量，不把超大输入文件整体载入内存。
        // 输入：内联文本、可选输入文件路径、进度回调、取消令牌。
        // 输出：有效目标数量。
        public static int CountTargets(string inlineText, string inputFilePath, Action<TargetCountProgress> progressAction, CancellationToken token)
        {
            int validTargetCount = 0;
            int linesRead = 0;
            int reportInterval = 1000;

            CountTextTargets(inlineText, ref linesRead, ref validTargetCount, reportInterval, progressAction, token);

            if (!string.IsNullOrWhiteSpace(inputFilePath))
            {
                CountFileTargets(inputFilePath, ref linesRead, ref validTargetCount, reportInterval, progressAction, token);
            }

            // This final report delivers totals that are not a multiple of 1000; when the total is
            // an exact multiple, the same numbers are reported twice.
            if (progressAction != null)
            {
                progressAction(new TargetCountProgress
                {
                    LinesRead = linesRead,
                    ValidTargetsFound = validTargetCount
                });
            }

            return validTargetCount;
        }

        // 作用：按批次枚举所有有效目标，让输入层和抓取层并行工作。
        // 输入：内联文本、可选输入文件路径、批次大小。
        // 输出：目标批次迭代器。
        public static IEnumerable<List<string>> EnumerateTargetBatches(string inlineText, string inputFilePath, int batchSize)
        {
            // A batch size of zero or less becomes 1, so every target is still yielded.
            int normalizedBatchSize = Math.Max(1, batchSize);
            List<string> batch = new List<string>(normalizedBatchSize);

            foreach (string target in EnumerateTextTargets(inlineText))
            {
                batch.Add(target);
                if (batch.Count >= normalizedBatchSize)
                {
                    yield return batch;
                    // A fresh list is made instead of calling Clear because the caller may still
                    // hold the list it just received.
                    batch = new List<string>(normalizedBatchSize);
                }
            }

            if (!string.IsNullOrWhiteSpace(inputFilePath))
            {
                // Leftover inline targets share a batch with the first file targets. With
                // batchSize 100 and 150 inline targets, the second batch holds 50 inline and 50
                // file targets.
                foreach (string target in EnumerateFileTargets(inputFilePath))
                {
                    batch.Add(target);
                    if (batch.Count >= normalizedBatchSize)
                    {
                        yield return batch;
                        batch = new List<string>(normalizedBatchSize);
                    }
                }
            }

            // Only a non-empty remainder is yielded, so empty input yields no batches.
            if (batch.Count > 0)
            {
                yield return batch;
            }
        }

        // 作用：统计内联输入文本中的目标数量。
        // 输入：文本、引用计数器、取消令牌。
        // 输出：无直接返回。
        private static void CountTextTargets(
            string text,
            ref int linesRead,
            ref int validTargetCount,
            int reportInterval,
            Action<TargetCountProgress> progressAction,
            CancellationToken token)
        {
            // Null text is read as empty, giving zero lines.
            using (StringReader reader = new StringReader(text ?? string.Empty))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    token.ThrowIfCancellationRequested();
                    // Every physical line is counted, blanks and comments included, so progress
                    // tracks lines read rather than targets.
                    linesRead++;
                    if (!string.IsNullOrWhiteSpace(NormalizeLine(line)))
                    {
                        validTargetCount++;
                    }
                    ReportProgress(linesRead, reportInterval, progressAction, validTargetCount);
                }
            }
        }

        // 作用：统计大输入文件中的有效目标数量。
        // 输入：文件路径、引用计数器、取消令牌。
        // 输出：无直接返回。
        private static void CountFileTargets(
            string filePath,
            ref int linesRead,
            ref int validTargetCount,
            int reportInterval,
            Action<TargetCountProgress> progressAction,
            CancellationToken token)
        {
            // Passing true lets a byte-order mark override the UTF-8 default. A missing file
            // throws here and ends the count.
            using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    token.ThrowIfCancellationRequested();
                    linesRead++;
                    if (!string.IsNullOrWhiteSpace(NormalizeLine(line)))
                    {
                        validTargetCount++;
                    }
                    ReportProgress(linesRead, reportInterval, progressAction, validTargetCount);
                }
            }
        }

        // 作用：逐条枚举内联输入文本中的目标。
        // 输入：文本。
        // 输出：目标字符串枚举。
        private static IEnumerable<string> EnumerateTextTargets(string text)
        {
            using (StringReader reader = new StringReader(text ?? string.Empty))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string target = NormalizeLine(line);
                    if (!string.IsNullOrWhiteSpace(target))
                    {
                        yield return target;
                    }
                }
            }
        }

        // 作用：逐条枚举输入文件中的目标。
        // 输入：文件路径。
        // 输出：目标字符串枚举。
        private static IEnumerable<string> EnumerateFileTargets(string filePath)
        {
            // Inside an iterator, the reader is disposed when enumeration finishes or the
            // enumerator is disposed, for example on a foreach break.
            using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string target = NormalizeLine(line);
                    if (!string.IsNullOrWhiteSpace(target))
                    {
                        yield return target;
                    }
                }
            }
        }

        // 作用：把计数进度按固定间隔上报到界面层。
        // 输入：已读行数、上报间隔、进度动作、当前目标数量。
        // 输出：无直接返回。
        private static void ReportProgress(int linesRead, int reportInterval, Action<TargetCountProgress> progressAction, int targetCount)
        {
            // Reports fire only when linesRead is an exact multiple of the interval, e.g. 1000,
            // 2000, 3000.
            if (progressAction != null && linesRead % reportInterval == 0)
            {
                progressAction(new TargetCountProgress
                {
                    LinesRead = linesRead,
                    ValidTargetsFound = targetCount
                });
            }
        }

        // 作用：把原始输入行统一转换为可统计或可抓取的目标格式。
        // 输入：原始输入行。
        // 输出：规范化后的目标字符串；无效行返回 null。
        private static string NormalizeLine(string line)
        {
            string target = (line ?? string.Empty).Trim();
            // The "#" check runs after trimming, so an indented "  # note" line is also skipped.
            if (target.Length == 0 || target.StartsWith("#"))
            {
                return null;
            }
            return target;
        }
    }
}
