/*
 * A RichTextBox for Lisp-style code. It appends coloured output text, highlights matching
 * parentheses and offers member completion in a popup. Typing '(' or ')' inserts the character,
 * then scans from initialPromptEnd, skipping string literals, '#' forms and ';' comments, to find
 * its partner, and shades both gray. That shading is cleared on the next text input or space.
 * Typing '.' asks Runtime.GetMemberNames about the word before the dot and lists the results in a
 * lazily built popup, where typed characters filter the list and Enter, Tab, Space, '.' or ')'
 * commit the choice. initialPromptEnd is protected and never assigned in this class, yet both
 * paren matching and formatting clears start from it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;


namespace Yarr.YarrPad
{
    public class Editor : RichTextBox
    {
        /// <summary>
        /// Static, so every Editor built with the parameterless constructor shares one environment,
        /// created on first use.
        /// </summary>
        private static Environment hostEnvironment = null;

        protected TextPointer promptEnd;
        protected TextPointer initialPromptEnd;
        private Environment environment;
        private Popup membersPopup;
        /// <summary>
        /// Full sorted member list from the last completion request; the popup always shows a
        /// filtered subset of it.
        /// </summary>
        private List<string> shownMembers;
        /// <summary>
        /// Characters typed while the popup is open. They are held here instead of entering the
        /// document, and HandleCodeSense resets them to empty.
        /// </summary>
        private string memberFilter;

    
        public virtual Environment Environment
        {
            get { return environment; }
            set { environment = value; }
        }

        /// <summary>
        /// Built on first access with a ListBox child positioned relative to the editor. The
        /// handler hookups sit inside the null check, so they attach only once.
        /// </summary>
        public Popup MembersPopup
        {
            get 
            {
                if (membersPopup == null)
                {
                    membersPopup = new Popup();
                    membersPopup.Child = new ListBox();
                    membersPopup.PlacementTarget = this;
                    membersPopup.Placement = PlacementMode.Relative;
                    // Reading MembersPopup here re-enters this getter, but the field is already
                    // assigned, so the same instance comes back without recursion.
                    MembersPopup.PreviewTextInput += OnMembersPopupPreviewTextInput;
                    MembersPopup.PreviewKeyDown += OnMembersPopupPreviewKeyDown;
                }
                return membersPopup; 
            }
        }

        public string Text
        {
            get
            {
                TextRange r = new TextRange(this.Document.ContentStart, this.Document.ContentEnd);
                return r.Text;
            }
        }
        /// <summary>
        /// Returns null if the popup's child is ever replaced by something other than a ListBox.
        /// </summary>
        private ListBox MembersListBox { get { return MembersPopup.Child as ListBox; } }

  
        public Editor()
        {
            if (hostEnvironment == null)
            {
                hostEnvironment = Yarr.Environment.MakeEnvironment();
            }
            environment = hostEnvironment;
        }


        public Editor(Environment environment)
        {
            this.environment = environment;
        }

        /// <summary>
        /// Does nothing while the popup is closed. Otherwise it closes and reopens the popup at the
        /// caret's current rectangle, then returns focus to the list so typing keeps filtering.
        /// </summary>
        public void SizeOrLocationChanged()
        {
            if (MembersPopup.IsOpen)
            {
                MembersPopup.IsOpen = false;
                this.Focus();
                MembersPopup.IsOpen = true;
                PositionMembersPopup();
                MembersListBox.Focus();
            }
        }

        /// <summary>
        /// Appends a coloured run to the last paragraph, creating one for an empty document. The
        /// cast requires the last block to be a Paragraph and throws otherwise. WriteLine below
        /// instead always starts a new paragraph.
        /// </summary>
        public void Write(string text, TextType type)
        {
            // BeginChange/EndChange group the edits into one change, so they undo as a single
            // step.
            BeginChange();
            Run r = new Run(text);
            r.Foreground = new SolidColorBrush(TextColors.GetColor(type));
            r.Background = Brushes.White;
            if (Document.Blocks.Count == 0)
            {
                Document.Blocks.Add(new Paragraph());
            }
            ((Paragraph)Document.Blocks.LastBlock).Inlines.Add(r);
            // Moving the caret to the end of the new run makes later typing follow the output.
            CaretPosition = r.ContentEnd;
            EndChange();
        }

        public void WriteLine(string text, TextType type)
        {
            BeginChange();
            Run r = new Run(text);
            r.Foreground = new SolidColorBrush(TextColors.GetColor(type));
            r.Background = Brushes.White;
            Document.Blocks.Add(new Paragraph(r));
            CaretPosition = r.ContentEnd;
            EndChange();
        }

        /// <summary>
        /// Scans forward from just past initialPromptEnd to the document end, pushing each '(' and
        /// popping on each ')'. When a pair has either end at currPos, the other end is returned.
        /// For "(a (b) c)" with currPos on the last ')', the '(' at 0 and at 3 are pushed, the ')'
        /// at 5 pops 3 with no match, and the ')' at 8 pops 0 and returns it. Null means no
        /// partner, or an unbalanced ')' came first.
        /// </summary>
        private TextPointer FindMatchingParen(TextPointer currPos)
        {
            // Normalised the same way as the scan positions, so CompareTo can find equality.
            currPos = InsertionPosition(currPos);

            Stack<TextPointer> parenStack = new Stack<TextPointer>();
            TextPointer end = Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
            TextPointer pos = NextInsertionPosition(initialPromptEnd);
            char[] oneChar = new char[1];
            if (pos != null && currPos != null)
            {
                do
                {
                    if (pos != null)
                    {
                        // Reads the single character that follows pos in the current run.
                        pos.GetTextInRun(LogicalDirection.Forward, oneChar, 0, 1);
                        switch (oneChar[0])
                        {
                            case '"':
                                pos = SkipStringLiteral(pos);
                                continue;
                            case '#':
                                pos = SkipCharLiteral(pos);
                                continue;
                            case ';':
                                // A ';' comment is skipped by jumping to the start of the next
                                // line; on the last line that position is null, which ends the
                                // scan.
                                pos = InsertionPosition(pos.GetLineStartPosition(1));
                                continue;
                            case '(':
                                parenStack.Push(pos);
                                pos = NextInsertionPosition(pos);
                                continue;
                            case ')':
                                // A ')' with nothing on the stack ends the scan with no match.
                                if (parenStack.Count == 0)
                                {
                                    return null;
                                }
                                TextPointer openParen = parenStack.Pop();
                                if (pos.CompareTo(currPos) == 0)
                                {
                                    return openParen;
                                }
                                if (openParen.CompareTo(currPos) == 0)
                                {
                                    return pos;
                                }
                                pos = NextInsertionPosition(pos);
                                continue;
                        }
                        pos = NextInsertionPosition(pos);
                    }
                } while (pos != null && pos.CompareTo(end) < 0);
            }
            return null;
        }

        /// <summary>
        /// Takes the caret's line up to one position before the caret, which leaves out the
        /// just-typed '.'. The word to complete starts after the last space or '(', so "(foo
        /// (Console." yields "Console". With neither present, index is -1 and the whole line is
        /// used. Only a non-empty member list opens the popup.
        /// </summary>
        private void HandleCodeSense()
        {
            memberFilter = string.Empty;
            TextRange range = new TextRange(CaretPosition.GetLineStartPosition(0), CaretPosition.GetPositionAtOffset(-1));
            string lineText = range.Text;
            int lastSpace = lineText.LastIndexOf(" ");
            int lastLeftParen = lineText.LastIndexOf("(");
            int index = lastLeftParen > lastSpace ? lastLeftParen : lastSpace;
            string textToCheck = lineText.Substring(index + 1);
            textToCheck = textToCheck.Trim();
            string[] members = Runtime.GetMemberNames(textToCheck, environment);
            if (members != null && members.Length > 0)
            {
                // Sorted with the default string comparison before the popup filters it by prefix.
                Array.Sort(members);
                shownMembers = new List<string>(members);
                ShowMembersList();
            }
        }

        /// <summary>
        /// Shows the message as an error-coloured paragraph; a non-empty message gets a trailing
        /// newline, an empty one yields a blank line.
        /// </summary>
        protected void HandleException(Exception ex)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(ex.Message);
            if (builder.Length > 0)
            {
                builder.Append(System.Environment.NewLine);
            }
            WriteLine(builder.ToString(), TextType.Error);
        }

        /// <summary>
        /// The filter characters were marked handled and never reached the document, so inserting
        /// the selected full name completes the word without duplicating what was typed.
        /// </summary>
        private void HandleMemberSelect()
        {
            MembersPopup.IsOpen = false;
            this.Focus();
            InsertText(MembersListBox.SelectedItem.ToString());
        }


        /// <summary>
        /// Moves forward until text follows the pointer and returns it unchanged if text already
        /// does; at the document end the result is null.
        /// </summary>
        private TextPointer InsertionPosition(TextPointer pos)
        {
            while (pos != null && pos.GetPointerContext(LogicalDirection.Forward) !=
                TextPointerContext.Text)
            {
                pos = pos.GetNextInsertionPosition(LogicalDirection.Forward);
            }
            return pos;
        }

        /// <summary>
        /// Clears any selection first, so the inserted text replaces it. The caret pointer is
        /// captured with forward direction so it lands after the inserted text.
        /// </summary>
        private void InsertText(string text)
        {
            BeginChange();
            if (Selection.Text != string.Empty)
            {
                Selection.Text = string.Empty;
            }
            if (text != string.Empty)
            {
                TextPointer textPointer = CaretPosition.GetPositionAtOffset(0, LogicalDirection.Forward);
                CaretPosition.InsertTextInRun(text);
                CaretPosition = textPointer;
            }
            EndChange();
        }

        /// <summary>
        /// Steps one insertion position forward, then on to the next text character; null in gives
        /// null out.
        /// </summary>
        protected TextPointer NextInsertionPosition(TextPointer pos)
        {
            if (pos != null)
            {
                return InsertionPosition(pos.GetNextInsertionPosition(LogicalDirection.Forward));
            }
            return null;
        }

        /// <summary>
        /// Places the popup at the right edge of the caret's character, in coordinates relative to
        /// the editor.
        /// </summary>
        private void PositionMembersPopup()
        {
            Rect rect = CaretPosition.GetCharacterRect(LogicalDirection.Forward);
            MembersPopup.HorizontalOffset = rect.Right;
            MembersPopup.VerticalOffset = rect.Top;
        }

        /// <summary>
        /// Keeps names that start with the filter, ignoring case: filter "wr" keeps "Write" and
        /// "WriteLine". With matches, the popup opens (positioned only when newly opened), selects
        /// the first entry and takes focus. With none, it closes and the typed filter is inserted
        /// into the document, so those keystrokes are not lost.
        /// </summary>
        private void ShowMembersList()
        {
            MembersListBox.Items.Clear();
            foreach (string name in shownMembers)
            {
                if (string.IsNullOrEmpty(memberFilter) || name.StartsWith(memberFilter, StringComparison.OrdinalIgnoreCase))
                {
                    MembersListBox.Items.Add(name);
                }
            }
            if (MembersListBox.Items.Count > 0)
            {
                if (!MembersPopup.IsOpen)
                {
                    MembersPopup.IsOpen = true;
                    PositionMembersPopup();
                }
                MembersListBox.SelectedIndex = 0;
                MembersListBox.ScrollIntoView(MembersListBox.SelectedValue);
                MembersListBox.Focus();
            }
            else
            {
                MembersPopup.IsOpen = false;
                this.Focus();
                if (!string.IsNullOrEmpty(memberFilter))
                {
                    InsertText(memberFilter);
                }
            }
        }

        /// <summary>
        /// Expects pos on '#'. After "#\", the backslash and the following character are skipped,
        /// as in "#\a". After "#|", it scans for "|#" and returns the position just past it. For
        /// any other character, it returns the position of that character, so in "#(" the paren is
        /// still counted.
        /// </summary>
        private TextPointer SkipCharLiteral(TextPointer pos)
        {
            pos = NextInsertionPosition(pos);
            if (pos != null)
            {
                char[] aChar = new char[1];
                pos.GetTextInRun(LogicalDirection.Forward, aChar, 0, 1);
                if (aChar[0] == '\\')
                {
                    pos = NextInsertionPosition(pos);
                    if (pos != null)
                    {
                        pos = NextInsertionPosition(pos);
                    }
                }
                else if (aChar[0] == '|')
                {
                    do
                    {
                        pos = NextInsertionPosition(pos);
                        if (pos != null)
                        {
                            pos.GetTextInRun(LogicalDirection.Forward, aChar, 0, 1);
                            if (aChar[0] == '|')
                            {
                                pos = NextInsertionPosition(pos);
                                if (pos != null)
                                {
                                    pos.GetTextInRun(LogicalDirection.Forward, aChar, 0, 1);
                                    if (aChar[0] == '#')
                                    {
                                        return NextInsertionPosition(pos);
                                    }
                                }
                            }
                        }
                    } while (pos != null && pos.CompareTo(Document.ContentEnd) < 0);
                }
            }
            return pos;
        }


        /// <summary>
        /// Expects pos on the opening quote and returns the position just after the closing quote.
        /// A backslash skips the next character, so \" does not end the string, and an unterminated
        /// string runs to the document end.
        /// </summary>
        private TextPointer SkipStringLiteral(TextPointer pos)
        {
            pos = NextInsertionPosition(pos);
            if (pos != null)
            {
                char[] aChar = new char[1];
                do
                {
                    if (pos != null)
                    {
                        pos.GetTextInRun(LogicalDirection.Forward, aChar, 0, 1);
                        switch (aChar[0])
                        {
                            case '"':
                                return NextInsertionPosition(pos);
                            case '\\':
                                pos = NextInsertionPosition(pos);
                                if (pos != null)
                                {
                                    pos = NextInsertionPosition(pos);
                                }
                                continue;
                            default:
                                pos = NextInsertionPosition(pos);
                                continue;
                        }
                    }
                } while (pos != null && pos.CompareTo(Document.ContentEnd) < 0);
            }
            return pos;
        }


        /// <summary>
        /// '.' and ')' commit the current choice without marking the event handled. Backspace (0x8)
        /// trims the filter, and on an empty filter it closes the popup. Any other text is appended
        /// to the filter and marked handled, so it never reaches the document directly.
        /// </summary>
        private void OnMembersPopupPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (MembersPopup.IsOpen && !e.Handled)
            {
                if (e.Text == "." || e.Text == ")")
                {
                    HandleMemberSelect();
                }
                else if (e.Text[0] == 0x8)
                {
                    e.Handled = true;
                    if (memberFilter.Length > 0)
                    {
                        memberFilter = memberFilter.Substring(0, memberFilter.Length - 1);
                        ShowMembersList();
                    }
                    else
                    {
                        membersPopup.IsOpen = false;
                        this.Focus();
                    }
                }
                else
                {
                    e.Handled = true;
                    memberFilter += e.Text;
                    ShowMembersList();
                }
            }
        }

        /// <summary>
        /// Enter and Tab commit, add a space and are marked handled. Space commits but stays
        /// unhandled. Escape closes the popup and puts the typed filter text back into the
        /// document.
        /// </summary>
        private void OnMembersPopupPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (MembersPopup.IsOpen && !e.Handled)
            {
                if (e.Key == Key.Enter || e.Key == Key.Tab || e.Key == Key.Space)
                {
                    HandleMemberSelect();
                    if (e.Key == Key.Enter || e.Key == Key.Tab)
                    {
                        e.Handled = true;
                        InsertText(" ");
                    }
                }
                else if (e.Key == Key.Escape)
                {
                    membersPopup.IsOpen = false;
                    e.Handled = true;
                    this.Focus();
                    if (!string.IsNullOrEmpty(memberFilter))
                    {
                        InsertText(memberFilter);
                    }
                }
            }
        }

        // Be sure to handle the escape keydown when there is a 
        // possibility of the popup being up. I used preview key
        // down because it's entirely possible that we are "within"
        // a lisp text box. I do want the mini escape, not the
        // whole closing of the text box escape.
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // A plain '.' with no modifiers is inserted here directly and then triggers member
            // completion.
            if (!e.Handled)
            {
                if (e.Key == Key.OemPeriod && Keyboard.Modifiers == 0)
                {
                    // See OnPreviewTextInput for a discussion of how this is different.
                    e.Handled = true;
                    InsertText(".");
                    HandleCodeSense();
                }
                else if (e.Key == Key.Escape)
                {
                    if (MembersPopup.IsOpen)
                    {
                        membersPopup.IsOpen = false;
                        e.Handled = true;
                        this.Focus();
                    }
                }
                else if (e.Key == Key.Space)
                {
                    // Clears formatting from initialPromptEnd onward, which removes any gray paren
                    // shading before the space is typed.
                    TextRange r = new TextRange(initialPromptEnd, this.Document.ContentEnd);
                    r.ClearAllProperties();
                }
            }
            base.OnPreviewKeyDown(e);
        }

        // Handle open paren before the rest of the world. It's the only character
        // we want to handle as a shortcut. Why? Because it turns out that when you
        // press open paren, a space character gets added to to the text. This doesn't
        // seem to happen for any other characters. Apparently, when we are handling
        // a key that is part of the text input language, the handling takes place
        // in two stages. First, it processes the text composition event, and then
        // it processes the key event. When handling open paren, we add the open paren
        // and handle it, but in that composition event, we tell it to indicate to 
        // not process our event. (Is it too much to expect support for "not" conditions
        // with set qualified symbols?) It then handles the key event.
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // Any earlier paren shading is cleared on each text input before the new character is
            // handled.
            if (!e.Handled)
            {
                TextRange r = new TextRange(initialPromptEnd, this.Document.ContentEnd);
                r.ClearAllProperties();
                if (e.Text[0] == '(' || e.Text[0] == ')')
                {
                    e.Handled = true;
                    InsertText(e.Text);
                    // The caret sits after the paren just inserted, so one insertion position back
                    // is the paren itself.
                    TextPointer matchingParen = FindMatchingParen(CaretPosition.GetNextInsertionPosition(LogicalDirection.Backward));
                    if (matchingParen != null)
                    {
                        // Both the typed paren and its partner get the gray background.
                        r = new TextRange(CaretPosition.GetNextInsertionPosition(LogicalDirection.Backward), CaretPosition);
                        r.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.LightGray);
                        r = new TextRange(matchingParen, matchingParen.GetNextInsertionPosition(LogicalDirection.Forward));
                        r.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.LightGray);
                    }
                }
            }
            base.OnPreviewTextInput(e);
        }
    }
}
