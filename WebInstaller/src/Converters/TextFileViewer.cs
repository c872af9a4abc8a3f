/*
 * Lets a RichTextBox show text bound to the DocumentContent attached property. When the value
 * changes, content containing "<br>" is treated as marked-up plain text: it is escaped into RTF by
 * PlainTextToRtf, rewritten by FormatRTF and then loaded. FormatRTF also sends the title it finds
 * through the MvvmLight messenger, after turning it back into text with RtfToPlainText. Content
 * without "<br>" is loaded as RTF exactly as it is.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;

namespace WebInstaller.Converters
{
    public class TextFileViewer : DependencyObject
    {
        public static readonly DependencyProperty DocumentContentProperty =
            DependencyProperty.RegisterAttached("DocumentContent", typeof(string), typeof(TextFileViewer), new FrameworkPropertyMetadata()
            {
                BindsTwoWayByDefault = true,
                PropertyChangedCallback = (obj, e) =>
                {
                    // The cast throws if the property is attached to anything other than a
                    // RichTextBox.
                    var richTextBox = (RichTextBox)obj;
                    var documentContent = GetDocumentContent(richTextBox);

                    // Parse the Text file and create a new document.
                    var doc = new FlowDocument();
                    var tr = new TextRange(doc.ContentStart, doc.ContentEnd);

                    // A null value makes GetBytes throw here.
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(documentContent)))
                    {
                        if (documentContent.Contains("<br>"))
                        {
                            string content = new StreamReader(stream).ReadToEnd();
                            var finalDocument = PlainTextToRtf(content);
                            var result = FormatRTF(finalDocument);

                            using (var resultStream = new MemoryStream(Encoding.UTF8.GetBytes(result)))
                            {
                                resultStream.Position = 0;
                                // Selecting everything first makes Load replace the whole existing
                                // document instead of inserting at the caret.
                                richTextBox.SelectAll();
                                richTextBox.Selection.Load(resultStream, DataFormats.Rtf);
                            }
                        }
                        else
                        {
                            stream.Position = 0;
                            richTextBox.SelectAll();
                            richTextBox.Selection.Load(stream, DataFormats.Rtf);
                        }
                    }
                }
            });

        public static string GetDocumentContent(DependencyObject obj)
        {
            return (string)obj.GetValue(DocumentContentProperty);
        }

        public static void SetDocumentContent(DependencyObject obj, string value)
        {
            obj.SetValue(DocumentContentProperty, value);
        }

        /// <summary>
        /// Wraps the escaped text in a one-font Arial RTF document with justified paragraphs.
        /// </summary>
        public static string PlainTextToRtf(string plainText)
        {
            // GetRtfUnicodeEscapedString escapes the control characters along with non-ASCII ones.
            return @"{\rtf1\ansi{\fonttbl\f0\fswiss Arial;}\f0\pard\qj" + GetRtfUnicodeEscapedString(plainText).Replace(Environment.NewLine, " \\par ") + " }";
        }

        /// <summary>
        /// Rewrites the RTF produced by PlainTextToRtf. Line-break pars are dropped and each
        /// "&lt;br&gt;" becomes a double paragraph break. Text from a "[" up to the next "=" is
        /// removed, as is the text between "pard" and the first "[". Each "[...]" then becomes a
        /// bold run set off by paragraph breaks. For example, "\pard\qj=Setup[Intro]" ends as
        /// "\pard \par \b Intro\b0 \par \par", with "Setup" sent as the title.
        /// </summary>
        public static string FormatRTF(string plainText)
        {
            plainText = plainText.Replace(" \\par", string.Empty);
            plainText = plainText.Replace("<br>", @"\par\par");
            // The title is captured before the edits below, which would strip its "=" and "[".
            Match match = Regex.Match(plainText, @"\=(.*?)\[");
            plainText = Regex.Replace(plainText, @"\[(.*?)\=", string.Empty);
            plainText = Regex.Replace(plainText, @"pard(.*?)\[", @"pard [");
            plainText = plainText.Replace("[", @"\par \b ");
            plainText = plainText.Replace("]", @"\b0 \par \par");
            // The match spans "=" to "[". Cutting one character from each end leaves only the
            // title, so "=Setup[" becomes "Setup". Escaped CR/LF pairs inside it are removed.
            // Text without that pattern has an empty title.
            string title = match.Success ? match.Value.Substring(1, match.Value.Length - 2).Replace("\\u13?\\u10?", string.Empty) : string.Empty;
            Messenger.Default.Send(new GetTitleMessage(RtfToPlainText(title)));

            // A centered Arial header is placed in front of the rewritten text.
            plainText = @"{\rtf1\ansi{\fonttbl\f0\fswiss Arial;}\f0\pard \qc}} " + plainText;

            return plainText;
        }

        public static string RtfToPlainText(string rtf)
        {
            FlowDocument flowDocument = new FlowDocument();

            TextRange documentTextRange = new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd);

            // Null input is loaded as an empty string, which gives an empty result.
            using (MemoryStream rtfMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(rtf ?? string.Empty)))
            {
                documentTextRange.Load(rtfMemoryStream, DataFormats.Rtf);
            }

            return documentTextRange.Text;
        }

        private static string GetRtfUnicodeEscapedString(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                if (c >= ' ' && c < 128)
                {
                    if (c == '\\' || c == '{' || c == '}')
                        sb.Append('\\');
                    sb.Append(c);
                }
                else
                    sb.Append("\\u").Append(Convert.ToUInt32(c)).Append("?");
            }
            return sb.ToString();
        }
    }
}
