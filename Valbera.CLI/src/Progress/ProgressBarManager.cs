/*
 * Draws live text progress bars in the console, starting at the cursor row captured at
 * construction, and redraws them from a one-shot timer that re-arms itself after each frame.
 * Callers create a manager, get bars from Spawn, report progress or finish each bar, and dispose
 * the manager to stop drawing and restore the cursor. Each frame renders the bars that are not yet
 * frozen into colored segment lines and overwrites their rows in place. Bars that finish ahead of
 * the first unfinished bar are frozen and no longer redrawn. Nothing is drawn when output is
 * redirected or the manager is hidden.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Valbera.CLI.Progress
{
    public class ProgressBarManager : IDisposable
    {
        /// <summary>
        /// One frame every 125 ms, counted from the end of the previous redraw, because ResetTimer
        /// arms a single shot each time.
        /// </summary>
        readonly TimeSpan _animationInterval = TimeSpan.FromSeconds(1.0 / 8);
        readonly Timer timer;

        /// <summary>
        /// Dispose sets this under the timer lock, so a tick that is already queued returns without
        /// drawing.
        /// </summary>
        bool _disposed;

        readonly List<ProgressBar> _progressBars = new List<ProgressBar>();

        readonly int _originalWindowTop;
        /// <summary>
        /// Holds WindowHeight plus WindowTop, the absolute buffer row just below the visible
        /// window, which serves as the bottom limit for drawing and blanking.
        /// </summary>
        readonly int _originalWindowHeight;
        readonly int _originalCursorTop;
        /// <summary>
        /// Row just after the last drawn bar line. It stays null until Update has drawn once, and
        /// Dispose uses that to decide whether anything needs tidying.
        /// </summary>
        int? _lastLine;

        readonly bool _clearOnDispose;
        readonly bool _hidden;

        /// <summary>
        /// Minimum age in milliseconds that some bar must reach before anything is drawn; 0 turns
        /// the check off.
        /// </summary>
        readonly int _debouncer;

        /// <summary>
        /// Blank lines written once to reserve room. This is also how far the window is assumed to
        /// have scrolled when drawing starts at its bottom.
        /// </summary>
        int _emptyLinesAllocated = 0;
        /// <summary>
        /// _finishedLine counts rows and _finishedProgressBar counts bars at the front of the list
        /// that are frozen and skipped on later frames.
        /// </summary>
        int _finishedLine = 0;
        int _finishedProgressBar = 0;

        public ProgressBarManager(bool clearOnDispose = false, bool hidden = false, int minMillisecondsPerBar = 0)
        {
            _clearOnDispose = clearOnDispose;
            _hidden = hidden;
            _debouncer = minMillisecondsPerBar;

            // A progress bar is only for temporary display in a console window.
            // If the console output is redirected to a file, draw nothing.
            // Otherwise, we'll end up with a lot of garbage in the target file.
            if (!Console.IsOutputRedirected && !_hidden)
            {
                // The timer and these positions are set only in this branch, so the other members
                // check redirection and _hidden before using them.
                _originalCursorTop = Console.CursorTop;
                _originalWindowTop = Console.WindowTop;
                _originalWindowHeight = Console.WindowHeight + _originalWindowTop;

                timer = new Timer(TimerHandler);

                Console.CursorVisible = false;
                ResetTimer();
            }
        }
        /// <summary>
        /// Resets the line cursor back to the bottom.
        /// Writes (count of rows) newline into console.
        /// </summary>
        private void ResetToBottom(ref int cursorTop)
        {
            // Each write of a full window-width string of spaces fills one row and wraps to the
            // next, so the loop blanks every row from cursorTop down to the window's last row and
            // erases stale text from earlier frames. cursorTop ends at that last row.
            string clear = new(' ', Console.WindowWidth);
            int end = _originalWindowHeight;
            if (cursorTop >= end - 1) return;

            do Console.Write(clear);
            while (++cursorTop < end - 1);
        }

        private void WriteLine(Line line)
        {
            // The colors are captured once and restored after every segment, so a segment without
            // its own color draws in the console's original colors instead of the previous
            // segment's.
            var fc = Console.ForegroundColor;
            var bc = Console.BackgroundColor;
            int length = 0;

            foreach (var lv in line)
            {
                if (lv.Foreground != null) Console.ForegroundColor = lv.Foreground.Value;
                if (lv.Background != null) Console.BackgroundColor = lv.Background.Value;
                Console.Write(lv.Text);
                Console.ForegroundColor = fc;
                Console.BackgroundColor = bc;
                length += lv.Text.Length;
            }

            // Pads the rest of the row with spaces so longer text from a previous frame is
            // overwritten. A line wider than the window makes the count negative and throws, and
            // Update's catch absorbs that.
            Console.Write(new string(' ', Console.WindowWidth - length));
        }

        private void TimerHandler(object state)
        {
            // The lock serializes ticks with Dispose. Because the timer is re-armed only after
            // drawing finishes, a slow redraw never overlaps the next one.
            lock (timer)
            {
                if (_disposed) return;
                Update();
                ResetTimer();
            }
        }

        private void Clear()
        {
            int cursorTop = _originalCursorTop;
            // When the bars began on the window's last row, reserving lines scrolled the console,
            // so the drawn area starts _emptyLinesAllocated rows higher.
            if (cursorTop >= _originalWindowHeight - 1) cursorTop -= _emptyLinesAllocated;
            Console.SetCursorPosition(0, cursorTop);
            ResetToBottom(ref cursorTop);
        }
        private void Update()
        {
            // Any console exception, such as an out-of-range cursor position after a resize,
            // abandons only this frame, and the next tick tries again.
            try
            {
                if (_hidden) return;
                if (Console.IsOutputRedirected) return;
                if (!_progressBars.Any()) return;

                // Skips drawing while every bar is younger than the threshold, so quick work never
                // flashes a bar. A finished bar's stopped stopwatch keeps its age fixed.
                if (_debouncer > 0 && _progressBars.All(e => e.Stopwatch.ElapsedMilliseconds < _debouncer))
                {
                    return;
                }


                // Rows are reserved only on the first drawn frame, one per unfinished bar at that
                // moment. For example, three spawned bars produce three newlines, which scroll the
                // window if the cursor is near its bottom.
                if (_emptyLinesAllocated < 1)
                {
                    for (int i = 0; i < _progressBars.Skip(_finishedProgressBar).Count(); ++i)
                    {
                        Console.WriteLine("");
                        _emptyLinesAllocated++;
                    }
                }

                // Starts below the frozen rows so they are left as drawn.
                int line = _originalCursorTop + _finishedLine;

                // If that row lies past the window, the console scrolled when lines were reserved,
                // so the origin moves up by the reserved count.
                if (line >= _originalWindowHeight - 1)
                {
                    line = _originalCursorTop - _emptyLinesAllocated + _finishedLine;
                }
                bool foundUnfinished = false;
                foreach (var e in _progressBars.Skip(_finishedProgressBar).ToArray())
                {
                    var rows = e.Render();
                    foreach (var row in rows)
                    {
                        Console.SetCursorPosition(0, line++);
                        WriteLine(row);
                    }

                    // Only a leading run of finished bars is frozen. Once an unfinished bar is
                    // seen, finished bars after it keep being redrawn so the row layout stays
                    // stable.
                    if (!foundUnfinished)
                    {
                        if (!e.IsFinished) foundUnfinished = true;
                        else
                        {
                            _finishedProgressBar += 1;
                            _finishedLine += rows.Length;
                        }
                    }
                }
                // Recorded before blanking so that Dispose can place the cursor just below the
                // bars.
                _lastLine = line;
                ResetToBottom(ref line);
            }
            catch (Exception) { }
        }

        public ProgressBar Spawn(string label)
        {
            return Spawn(new string[] { label });
        }

        public ProgressBar Spawn(string[] input)
        {
            var progress = new ProgressBar(input);
            // The new bar appears on the next tick. Rows reserved on the first frame are not
            // increased for bars spawned later.
            _progressBars.Add(progress);
            return progress;
        }
        private void ResetTimer()
        {
            // Arms one shot after the interval; a period of -1 ms disables repeating.
            timer.Change(_animationInterval, TimeSpan.FromMilliseconds(-1));
        }

        public void Dispose()
        {
            // Returns early in exactly the cases where no timer was created.
            if (Console.IsOutputRedirected || _hidden) return;
            lock (timer)
            {
                _disposed = true;
                if (_lastLine != null)
                {
                    // With clearOnDispose the bar area is blanked and the cursor returns to where
                    // the manager started. Otherwise one last frame shows the final states and the
                    // cursor goes below it.
                    if (_clearOnDispose)
                    {
                        Clear();
                        Console.SetCursorPosition(0, _originalCursorTop);
                    }
                    else
                    {
                        Update();
                        Console.SetCursorPosition(0, _lastLine.Value);
                    }
                }
                Console.CursorVisible = true;
            }
        }

        /// <summary>
        /// Holds one bar's state: a percentage, or null for indeterminate; the input lines shown
        /// beside it; and, once finished, output lines colored by success or failure.
        /// </summary>
        public class ProgressBar : IProgress<int?>, IProgress<int>, IProgress<double?>, IProgress<double>
        {
            const ConsoleColor TextColor = ConsoleColor.White;
            const ConsoleColor FailedColor = ConsoleColor.Red;
            const ConsoleColor SuccessColor = ConsoleColor.Cyan;
            const ConsoleColor StatsColor = ConsoleColor.DarkGreen;
            const ConsoleColor InProgressColor = ConsoleColor.Cyan;
            const ConsoleColor FinishedColor = ConsoleColor.Gray;

            public int? CurrentProgress => _currentProgress;
            /// <summary>
            /// Null means indeterminate, which is drawn as a moving block instead of a percentage.
            /// </summary>
            protected int? _currentProgress = 0;

            readonly string[] _input;
            string[]? _output;

            enum OutputState
            {
                None,
                Success,
                Failed
            }

            OutputState _outputState;

            bool _finished;

            public ProgressBar(string[] input)
            {
                _input = input;
                _output = null;

                _outputState = OutputState.None;
                Stopwatch = new();
                Stopwatch.Start();
            }

            public void Report(int? value)
            {
                // Clamps the value to 0..100, so 150 becomes 100 and -5 becomes 0, while null
                // passes through unchanged.
                value = value == null ? value : Math.Max(0, Math.Min(100, value.Value));
                _currentProgress = value;
            }
            /// <summary>
            /// Convert.ToInt32 rounds a double to the nearest integer and sends halves to the even
            /// neighbor, so reporting 42.5 gives 42.
            /// </summary>
            public void Report(double? value) => Report(value == null ? null : Convert.ToInt32(value));
            public void Report(double value) => Report(Convert.ToInt32(value));
            public void Report(int value) => Report((int?)value);

            public void Success(string? message = null)
            {
                if (message == null) Success((string[]?)null);
                else Success(new string[] { message });
            }

            public void Success(string[]? output)
            {
                // Forces progress to 100 and stops the stopwatch so the displayed time freezes. A
                // null output keeps the single input column.
                _finished = true;
                _output = output;
                _currentProgress = 100;
                _outputState = OutputState.Success;
                Stopwatch.Stop();
            }

            public void Failed(string message)
            {
                // Unlike Success, this leaves the percentage where it was, so the bar shows how
                // far it got.
                _finished = true;
                _output = new string[] { message };
                _outputState = OutputState.Failed;
                Stopwatch.Stop();
            }

            public IProgress<T> AsProgress<T>()
            {
                return new Progress<T>(this);
            }

            public bool IsFinished => _finished;
            public Stopwatch Stopwatch { get; set; }

            /// <summary>
            /// Slot of the moving block in indeterminate mode; each Render call advances it.
            /// </summary>
            int _indetPos;

            static Segment Segmentize(string text, ConsoleColor color, int colWidth)
            {
                text = text ?? "";
                int length = text.Length;
                // shorten filepath
                if (length > colWidth)
                {
                    // Keeps the text after the last dot. For example, "abcdefghij.txt" (14 chars)
                    // at width 10 has dotIndex 10 and needs 3+14-10=7, which leaves 3 leading
                    // chars and gives "abc...txt". Otherwise the text is cut to width-3 and "..."
                    // is appended. The result is padded to exactly colWidth.
                    int dotIndex = text.LastIndexOf('.');
                    if (dotIndex != -1 && dotIndex > 3 && 3 + length - dotIndex <= colWidth) // shorten
                        text = text[..(colWidth - (3 + length - dotIndex))] + "..." + text[(dotIndex + 1)..];
                    else
                        text = text[..(colWidth - 3)] + "...";
                }

                return new Segment(text.PadRight(colWidth), color);
            }

            /// <summary>
            /// Produces one Line per displayed row. The first row carries the bar, percentage and
            /// elapsed time, the rest are blanks of the same width, and each is followed by the
            /// input column and, once output exists, the output column.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0039:Use local function", Justification = "<Pending>")]
            internal Line[] Render()
            {
                string pBar;
                string pText;

                const int Size = 20;

                if (_currentProgress == null)
                {
                    // Uses 10 slots of 2 chars. With _indetPos 3 the bar is 6 light, 2 solid and
                    // 12 light chars, and the block wraps back to 0 after slot 9.
                    int hblock = 2;
                    int hsize = Size / hblock;
                    pBar = new string('░', _indetPos * hblock) + new string('█', hblock) + new string('░', (hsize - _indetPos - 1) * hblock);
                    _indetPos = (_indetPos + 1) % hsize;

                    pText = "    ";
                }
                else
                {
                    // At 45% this gives (int)(0.45*20)=9 solid and 11 light chars, because the
                    // product is truncated.
                    int pProgress = (int)(((double?)_currentProgress / 100) * Size);

                    pBar = new string('█', pProgress) + new string('░', Size - pProgress);
                    pText = $"{_currentProgress,3}%";
                }
                // For example, 1234 ms rounds to 1.2 and is right-aligned in five chars as "
                // 1.2s".
                string pStopwatch = $"{Math.Round((double)Stopwatch.ElapsedMilliseconds / 1000, 1),5:F1}s";

                var baseSegments = new Segment[]
                {
                    new Segment(pBar, foreground: _finished ? FinishedColor : InProgressColor),
                    new Segment(" "),
                    new Segment(pText, foreground: _finished ? FinishedColor : StatsColor),
                    new Segment(" "),
                    new Segment(pStopwatch, foreground: _finished ? FinishedColor : StatsColor)
                };
                // Always 32 characters: a 20-char bar, two spaces, a 4-char percent field and a
                // 6-char time field, so the columns line up across bars.
                int bsLength = baseSegments.Sum(e => e.Text.Length);

                static IEnumerable<Segment[]> JoinColumns(IEnumerable<Segment[]> col1, IEnumerable<Segment> col2)
                {
                    // Zip stops at the shorter sequence, which is why every column is built with
                    // exactly maxRows entries.
                    return col1.Zip(col2, (c1, c2) => c1.Concat(new Segment[] { new Segment(" "), c2 }).ToArray());
                }

                static IEnumerable<Segment> GetColumnSegments(
                    IEnumerable<string> rows,
                    ConsoleColor color,
                    int colWidth,
                    int maxRows
                )
                {
                    var rowArray = rows as string[] ?? rows.ToArray();
                    int rowCount = rowArray.Count();
                    if (rowCount == maxRows)
                    {
                        return rowArray.Select(e => Segmentize(e, color, colWidth));
                    }
                    else if (rowCount > maxRows)
                    {
                        // When there are too many rows, the last visible slot shows the count of
                        // hidden rows. For example, 7 rows with maxRows 5 show 4 rows and "+3".
                        return rowArray
                            .Take(maxRows - 1)
                            .Select(e => Segmentize(e, color, colWidth))
                            .Concat(new Segment[]
                            {
                                new Segment(("+" + (rowCount - maxRows + 1).ToString()).PadRight(colWidth), StatsColor),
                            });
                    }
                    else
                    {
                        // Too few rows are padded with blank cells so every column keeps maxRows
                        // rows.
                        return rowArray
                            .Select(e => Segmentize(e, color, colWidth))
                            .Concat(Enumerable.Range(0, maxRows - rowCount).Select((e) => Segmentize("", TextColor, colWidth)));
                    }
                }

                // A bar takes as many rows as its longer column, capped at 5.
                int maxRows = Math.Min(Math.Max(_input.Count(), _output?.Count() ?? 0), 5);
                var lines = new Segment[][] { baseSegments }.Concat(
                    Enumerable.Range(0, maxRows - 1).Select((e) => new Segment[] { new Segment(new string(' ', bsLength)) }).ToArray()
                );

                int inputColWidth;
                int outputColWidth;
                if (_output == null)
                {
                    // Without output, the input column takes the rest of the window after one
                    // separating space. At width 120 that is 87; with output, each column gets
                    // (120-32-2)/2=43.
                    inputColWidth = Console.WindowWidth - bsLength - 1;
                    outputColWidth = 0;
                }
                else
                {
                    // Once output exists the remaining width is split evenly between input and
                    // output. The -2 accounts for the two separating spaces.
                    inputColWidth = outputColWidth = (Console.WindowWidth - bsLength - 2) / 2;
                }


                var jColumn = JoinColumns(lines, GetColumnSegments(_input, _finished ? FinishedColor : InProgressColor, inputColWidth, maxRows));
                if (_output != null) jColumn = JoinColumns(jColumn, GetColumnSegments(_output,
                   _outputState == OutputState.Success ? SuccessColor : (_outputState == OutputState.Failed ? FailedColor : TextColor),
                    outputColWidth,
                    maxRows
                ));

                return jColumn.Select((e) => new Line(e)).ToArray();
            }
        }

        internal class Line : List<Segment>
        {
            public Line(params Segment[] segments) : base(segments) { }
        }

        internal class Segment
        {
            public Segment(string text, ConsoleColor? foreground = null, ConsoleColor? background = null)
            {
                Text = text;
                Foreground = foreground;
                Background = background;
            }

            public string Text { get; set; }
            public ConsoleColor? Foreground { get; set; }
            public ConsoleColor? Background { get; set; }
        }
    }
}
