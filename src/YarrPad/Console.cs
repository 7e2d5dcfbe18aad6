using System;
using System.Globalization;
using System.IO;
using System.Windows.Documents;
using System.Windows.Input;

namespace Yarr.YarrPad
{
    // An Editor that evaluates, in its Environment, what is typed after its prompt.
    public class Console : Editor
    {
        public Console()
        {
            WritePrompt();
        }

        private void WritePrompt()
        {
            WriteLine("> ", TextType.Prompt);
            // The command is everything from promptEnd to the end of the document.
            promptEnd = CaretPosition.GetPositionAtOffset(0, LogicalDirection.Backward);
            // Paren matching reads from the insertion position after initialPromptEnd: the first one typed.
            initialPromptEnd = promptEnd.GetNextInsertionPosition(LogicalDirection.Backward);
        }

        // Evaluates the command with System.Console's output captured, then writes the output and the value or the error.
        private void Execute(string command)
        {
            CommandResponse response = new CommandResponse();
            StringWriter output = new StringWriter(CultureInfo.CurrentCulture);
            TextWriter standardOutput = System.Console.Out;
            Exception error = null;
            System.Console.SetOut(output);
            try
            {
                response.Result = Runtime.EvalString(command, Environment);
            }
            catch (Exception ex)
            {
                error = ex;
                response.Error = ex.Message;
            }
            finally
            {
                // The old writer is restored in finally, so a failing command does not leave the
                // output captured.
                System.Console.SetOut(standardOutput);
            }
            response.Output = output.ToString();
            if (response.Output.Length > 0)
            {
                WriteLine(response.Output, TextType.Output);
            }
            // The value prints only when the evaluation did not throw.
            if (response.Error != null)
            {
                HandleException(error);
            }
            else
            {
                WriteLine(Runtime.Print(response.Result), TextType.Result);
            }
            // A fresh prompt follows every command, whether it failed or not.
            WritePrompt();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (!e.Handled && e.Key == Key.Enter)
            {
                // Marking Enter handled keeps the editor from inserting a line break into the
                // command.
                e.Handled = true;
                Execute(new TextRange(promptEnd, Document.ContentEnd).Text);
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
