/*
 * Provides console output and input for the client. It writes colored titles, menus, messages and
 * framed text, and reads typed values through a small line editor. Colors work through shared
 * state: SetConsoleColor saves the current foreground before changing it, UndoConsoleColor
 * restores only that one saved color, and ResetConsoleColor returns to the color the console had
 * when the class was first used. Each input helper prints its prompt through AddPrompt and then
 * calls ReadInput. ReadInput either dequeues a scripted line or runs the interactive editor, and
 * the numeric helpers repeat until parsing succeeds. Widths come from LineLength, which reads the
 * console window width on every access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TwinCAT.Analytics.StorageProvider.Client
{
    internal static class Output
    {
        /// <summary>
        /// Overwritten by every SetConsoleColor call, so only the color in place before the most
        /// recent change can be restored.
        /// </summary>
        private static ConsoleColor undoColor = Console.ForegroundColor;

        /// <summary>
        /// Captured when the type is initialized. ResetConsoleColor always returns here, whatever
        /// color was active before.
        /// </summary>
        private static ConsoleColor defaultColor = Console.ForegroundColor;
        private static ConsoleColor menuColor = ConsoleColor.Cyan;
        private static ConsoleColor infoColor = ConsoleColor.Blue;
        private static ConsoleColor warnColorDark = ConsoleColor.DarkYellow;
        private static ConsoleColor warnColorLight = ConsoleColor.Yellow;
        /// <summary>
        /// Used only by ExceptionToConsole, for the exception message line.
        /// </summary>
        private static ConsoleColor errorColorDark = ConsoleColor.DarkRed;

        /// <summary>
        /// When set, <see cref="InputString"/> and related input helpers consume
        /// lines from this queue instead of reading from the terminal.
        /// </summary>
        internal static Queue<string> ScriptedInputQueue = null;

        /// <summary>
        /// When true, <see cref="LineLength"/> rethrows if the console width
        /// cannot be queried; otherwise it falls back to a fixed width.
        /// </summary>
        internal static bool ThrowOnMissingConsole = true;

        /// <summary>
        /// Width used when the real console buffer cannot be queried.
        /// </summary>
        private const int FallbackLineLength = 78;

        /// <summary>
        /// Blanks rows from distancetotop up to, but not including, the last window row. The cursor
        /// is left below the blanked area. For example, with a window height of 30 and
        /// distancetotop 5, rows 5 through 28 are overwritten (24 lines).
        /// </summary>
        public static void ClearScreen(int distancetotop)
        {
            int bottom = Console.WindowHeight;

            string emptyline = new(' ', Console.WindowWidth);

            Console.SetCursorPosition(0, distancetotop);

            for (; distancetotop < bottom - 1; distancetotop++)
            {
                Console.WriteLine(emptyline);
            }
        }

        public static void TitleToConsole(string title)
        {
            string lineString = new('#', LineLength);

            string titlec = " " + title.ToUpper() + " ";
            // Centers the upper-cased title between '#' runs, and an odd remainder goes to the
            // right. With LineLength 78 and title "menu", " MENU " is 6 characters wide, giving 36
            // '#' on each side. A title wider than LineLength makes the count negative, and the
            // string constructor then throws.
            int titleStart = ((LineLength - titlec.Length) / 2);
            string titleStartString = new('#', titleStart);
            int titleStop = LineLength - titlec.Length - titleStart;
            string titleStopString = new('#', titleStop);

            // Ends with ResetConsoleColor rather than UndoConsoleColor, so the caller's color is
            // not kept.
            SetConsoleColor(defaultColor);
            Console.WriteLine(lineString);
            Console.WriteLine(titleStartString + titlec + titleStopString);
            Console.WriteLine(lineString);
            ResetConsoleColor();
        }

        /// <summary>
        /// A null menuItems prints only the centered title and the rule beneath it. The title is
        /// not upper-cased here, unlike TitleToConsole.
        /// </summary>
        public static void MenuToConsole(string title, List<string> menuItems = null)
        {
            SetConsoleColor(menuColor);
            string titlec = " " + title + " ";
            int titleStart = ((LineLength - titlec.Length) / 2);
            string titleStartString = new('-', titleStart);
            int titleStop = LineLength - titlec.Length - titleStart;
            string titleStopString = new('-', titleStop);

            Console.WriteLine();
            Console.WriteLine(titleStartString + titlec + titleStopString);
            // LineToConsole saves menuColor as the undo color and restores it, so the items below
            // stay in menuColor.
            LineToConsole();

            foreach (string m in menuItems ?? new List<string>())
            {
                Console.WriteLine(" " + m);
            }
            Console.WriteLine();
            ResetConsoleColor();
        }

        /// <summary>
        /// Restores the color that was active before the call, rather than the default.
        /// </summary>
        public static void InfoToConsole(string message)
        {
            SetConsoleColor(infoColor);
            Console.WriteLine("  " + message);
            UndoConsoleColor();
        }

        public static void WarningToConsole(string message)
        {
            SetConsoleColor(warnColorLight);
            Console.WriteLine("  " + message);
            UndoConsoleColor();
        }

        /// <summary>
        /// Uses warnColorDark, not errorColorDark, and the previous color is restored afterwards.
        /// </summary>
        public static void ErrorToConsole(string message)
        {
            SetConsoleColor(warnColorDark);
            Console.WriteLine("  " + message);
            UndoConsoleColor();
        }

        /// <summary>
        /// Only ex.Message is printed. Inner exceptions and the stack trace are not shown. The
        /// optional description is highlighted inside the sentence.
        /// </summary>
        public static void ExceptionToConsole(Exception ex, string processdescription = null)
        {
            SetConsoleColor(warnColorLight);
            Console.WriteLine();
            Console.Write("During this process ");
            if (!string.IsNullOrEmpty(processdescription))
            {
                SetConsoleColor(warnColorDark);
                Console.Write("'{0}' ", processdescription);
                SetConsoleColor(warnColorLight);
            }
            Console.WriteLine("the following exception occured:");
            SetConsoleColor(errorColorDark);
            Console.WriteLine("'{0}' ", ex.Message);
            Console.WriteLine("");
            ResetConsoleColor();
        }

        /// <summary>
        /// Splits on '\n' only, so input with "\r\n" keeps a trailing '\r' on each line. A null
        /// argument throws when Split is called on it.
        /// </summary>
        public static void TextBlockToConsole(string textblock = null, bool framed = true)
        {
            TextBlockToConsole(textblock.Split('\n'), framed);
        }

        /// <summary>
        /// Prints a rule before and after the block when framed is true, and always a blank line at
        /// the end. A null array throws in the foreach.
        /// </summary>
        public static void TextBlockToConsole(string[] textblockLines = null, bool framed = true)
        {
            SetConsoleColor(defaultColor);
            if (framed)
            {
                LineToConsole();
            }
            foreach (string l in textblockLines)
            {
                Console.WriteLine(l);
            }
            if (framed)
            {
                LineToConsole();
            }
            Console.WriteLine();
            ResetConsoleColor();
        }

        /// <summary>
        /// Unlike TextBlockToConsole, no blank line follows the frame. newline only appends "\n" to
        /// the text itself.
        /// </summary>
        public static void TextToConsole(string text, bool framed = true, bool newline = true)
        {
            SetConsoleColor(defaultColor);
            if (framed)
            {
                LineToConsole();
            }
            if (newline)
            {
                text += "\n";
            }
            Console.Write(text);
            if (framed)
            {
                LineToConsole();
            }
            ResetConsoleColor();
        }

        /// <summary>
        /// Input a "yes/no", returns true on yes, false on no.
        /// </summary>
        public static bool InputChoiceYesNo(string text, string header = "")
        {
            // Abfrage
            string val;
            // The prompt is printed again on every pass, and only "y" or "n" in either case ends
            // the loop. Escape and Ctrl+Z raise exceptions from ReadInput that pass straight to
            // the caller.
            do
            {
                val = ReadInput(AddPrompt(header, text + " (y/n)"));
                Console.WriteLine();
            }
            while (val.ToUpper() != "Y" && val.ToUpper() != "N");
            return val.ToUpper() == "Y";
        }

        /// <summary>
        /// Loops until the input parses as int. defaultValue is pre-filled in the editor, so
        /// pressing Enter accepts it. Unlike InputInt, it writes an extra blank line after each
        /// attempt.
        /// </summary>
        public static int InputChoiceInt(string text, string header = "", string defaultValue = "")
        {
            // Abfrage Modus
            int result;
            string val;
            do
            {
                val = ReadInput(AddPrompt(header, text), defaultValue);
                Console.WriteLine();
            }
            while (!int.TryParse(val, out result));
            return result;
        }

        /// <summary>
        /// Negative or non-numeric input fails uint.TryParse and the prompt is shown again.
        /// </summary>
        public static uint InputUInt(string text, string header = "", string defaultValue = "")
        {
            // Abfrage Modus
            uint result;
            string val;
            do
            {
                val = ReadInput(AddPrompt(header, text), defaultValue);
            }
            while (!uint.TryParse(val, out result));
            return result;
        }

        /// <summary>
        /// Same loop as InputChoiceInt, but without the blank line after each attempt.
        /// </summary>
        public static int InputInt(string text, string header = "", string defaultValue = "")
        {
            // Abfrage Modus
            int result;
            string val;
            do
            {
                val = ReadInput(AddPrompt(header, text), defaultValue);
            }
            while (!int.TryParse(val, out result));
            return result;
        }

        /// <summary>
        /// Same loop for 64-bit values.
        /// </summary>
        public static long InputInt64(string text, string header = "", string defaultValue = "")
        {
            // Abfrage Modus
            long result;
            string val;
            do
            {
                val = ReadInput(AddPrompt(header, text), defaultValue);
            }
            while (!long.TryParse(val, out result));
            return result;
        }

        /// <summary>
        /// With isPassword, keys are echoed as '*' and defaultValue is not pre-filled. Escape and
        /// Ctrl+Z do not cancel in that mode. Other input goes through ReadInput.
        /// </summary>
        public static string InputString(string text, string header = "", bool isPassword = false, string defaultValue = "")
        {
            // Abfrage
            string result;
            // AddPrompt writes the prompt here already, including for password input that bypasses
            // ReadInput.
            string prompt = AddPrompt(header, text);
            if (isPassword)
            {
                if (ScriptedInputQueue != null)
                {
                    // In scripted mode, the next queued line is taken as the password, or
                    // defaultValue once the queue is empty.
                    result = ScriptedInputQueue.Count > 0 ? ScriptedInputQueue.Dequeue() : defaultValue;
                }
                else
                {
                    StringBuilder sb = new();

                    while (true)
                    {
                        // Passing true keeps the typed key from being echoed, so only the '*'
                        // written below appears.
                        ConsoleKeyInfo key = Console.ReadKey(true);
                        if (key.Key == ConsoleKey.Enter)
                        {
                            Console.WriteLine();
                            break;
                        }
                        else if (key.Key == ConsoleKey.Backspace)
                        {
                            if (sb.Length > 0)
                            {
                                // "\b \b" moves back, overwrites the last star with a space and
                                // moves back again.
                                Console.Write("\b \b");
                                sb.Length--;
                            }
                        }
                        else
                        {
                            // Any other key, including Escape or arrow keys, appends its KeyChar
                            // and prints a star.
                            Console.Write('*');
                            sb.Append(key.KeyChar);
                        }
                    }
                    result = sb.ToString();
                }
            }
            else
            {
                result = ReadInput(prompt, defaultValue);
            }
            // Leading and trailing whitespace is removed, including from passwords.
            result = result.TrimStart().TrimEnd();
            return result;
        }

        /// <summary>
        /// Runs a single-line editor that starts with defaultValue as editable text and the cursor
        /// at its end. It handles cursor movement, insertion and deletion until Enter is pressed.
        /// </summary>
        private static string ReadInput(string prompt, string defaultValue = "")
        {
            if (ScriptedInputQueue != null)
            {
                // A queued line is returned without trimming. InputString trims it afterwards, and
                // the numeric TryParse calls accept surrounding whitespace.
                return ScriptedInputQueue.Count > 0 ? ScriptedInputQueue.Dequeue() : defaultValue;
            }

            string result = defaultValue;
            int cursorPosition = result.Length;
            // The column right after the prompt. It is the origin for every cursor position
            // computed below.
            int startCursorLeft = Console.CursorLeft;

            Console.Write(result);

            while (true)
            {
                ConsoleKeyInfo key = Console.ReadKey(true);

                if (key.Key == ConsoleKey.Escape)
                {
                    Console.Write("x");
                    // An "x" is echoed before the cancel is raised. Callers must catch
                    // OperationCanceledException to leave an input sequence.
                    throw new OperationCanceledException();
                }
                else if (key.Key == ConsoleKey.Backspace)
                {
                    if (cursorPosition > 0)
                    {
                        cursorPosition--;
                        result = result.Remove(cursorPosition, 1);
                        // remove=true prints one extra space to blank the character that moved off
                        // the end of the shortened text.
                        _RedrawInputLine(prompt, result, startCursorLeft, cursorPosition, true);
                    }
                }
                else if (key.Key == ConsoleKey.Delete)
                {
                    if (cursorPosition < result.Length)
                    {
                        result = result.Remove(cursorPosition, 1);
                        _RedrawInputLine(prompt, result, startCursorLeft, cursorPosition, true);
                    }
                }
                else if (key.Key == ConsoleKey.LeftArrow)
                {
                    if (cursorPosition > 0)
                    {
                        cursorPosition--;
                        _SetCursorPosition(startCursorLeft, cursorPosition);
                    }
                }
                else if (key.Key == ConsoleKey.RightArrow)
                {
                    if (cursorPosition < result.Length)
                    {
                        cursorPosition++;
                        _SetCursorPosition(startCursorLeft, cursorPosition);
                    }
                }
                else if (key.Key == ConsoleKey.Home)
                {
                    cursorPosition = 0;
                    _SetCursorPosition(startCursorLeft, cursorPosition);
                }
                else if (key.Key == ConsoleKey.End)
                {
                    cursorPosition = result.Length;
                    _SetCursorPosition(startCursorLeft, cursorPosition);
                }
                else if ((key.Modifiers & ConsoleModifiers.Control) != 0 && key.Key == ConsoleKey.Z)
                {
                    // Ctrl+Z is checked before the Enter and character branches and throws
                    // GoBackException to the caller.
                    throw new GoBackException();
                }
                else if (key.Key == ConsoleKey.Enter)
                {
                    Console.WriteLine();
                    break;
                }
                else
                {
                    // Only printable characters are inserted at the cursor. Other keys, such as
                    // Tab or function keys, are ignored.
                    if (!char.IsControl(key.KeyChar))
                    {
                        result = result.Insert(cursorPosition, key.KeyChar.ToString());
                        cursorPosition++;
                        _RedrawInputLine(prompt, result, startCursorLeft, cursorPosition);
                    }
                }
            }

            result = result.TrimStart().TrimEnd();
            return result;
        }

        /// <summary>
        /// "\r" returns to column 0 and the prompt is rewritten with the input, which is why
        /// AddPrompt returns the prompt text. This assumes the prompt and input fit on the current
        /// row.
        /// </summary>
        private static void _RedrawInputLine(string prompt, string input, int startCursorLeft, int cursorPosition, bool remove = false)
        {
            if (remove)
            {
                Console.Write("\r" + prompt + input + " ");
            }

            Console.Write("\r" + prompt + input);
            _SetCursorPosition(startCursorLeft, cursorPosition);
        }

        private static void _SetCursorPosition(int startCursorLeft, int cursorPosition)
        {
            // Clamps to the last buffer column. For example, startCursorLeft 20 plus
            // cursorPosition 5 gives column 25.
            int left = Math.Min(startCursorLeft + cursorPosition, Console.BufferWidth - 1);
            Console.CursorLeft = left;
            Console.SetCursorPosition(left, Console.CursorTop);
        }

        /// <summary>
        /// Draws a '-' rule LineLength wide in menuColor, then restores the caller's color.
        /// </summary>
        private static void LineToConsole()
        {
            SetConsoleColor(menuColor);
            Console.WriteLine(new string('-', LineLength));
            UndoConsoleColor();
        }

        /// <summary>
        /// Stores only one level of history, so nested Set calls lose the earlier saved color.
        /// </summary>
        private static void SetConsoleColor(ConsoleColor color)
        {
            undoColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
        }

        private static void ResetConsoleColor()
        {
            Console.ForegroundColor = defaultColor;
        }

        private static void UndoConsoleColor()
        {
            Console.ForegroundColor = undoColor;
        }

        /// <summary>
        /// With header "Storage" and text "Port", the prompt is "[Storage] Port:~ $ ". It is
        /// written immediately and returned for later redraws.
        /// </summary>
        private static string AddPrompt(string header, string text)
        {
            string prompt = "";
            if (string.IsNullOrEmpty(header))
            {
                prompt = text + ":~ $ ";
            }
            else
            {
                prompt = $"[{header}] {text}:~ $ ";
            }
            Console.Write(prompt);
            return prompt;
        }

        /// <summary>
        /// Width of the menu rules and titles. Falls back to
        /// <see cref="FallbackLineLength"/> when the console width is not
        /// positive or cannot be queried and <see cref="ThrowOnMissingConsole"/>
        /// is false.
        /// </summary>
        private static int LineLength
        {
            get
            {
                // Window width minus 2; for example, an 80-column window gives 78. A result of 0
                // or less uses FallbackLineLength. Only IOException is caught, and it is rethrown
                // unless ThrowOnMissingConsole is false.
                try
                {
                    int width = Console.WindowWidth - 2;
                    return width > 0 ? width : FallbackLineLength;
                }
                catch (IOException)
                {
                    if (ThrowOnMissingConsole)
                    {
                        throw;
                    }
                    return FallbackLineLength;
                }
            }
        }
    }
}
