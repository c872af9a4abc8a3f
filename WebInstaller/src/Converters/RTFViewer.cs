/*
 * Exposes an attached string property for a RichTextBox that, whenever it changes, parses the
 * string as RTF and loads it into the box, replacing everything already shown. The property binds
 * two-way by default.
 */
using System;
using System.Text;
using System.Windows;

namespace WebInstaller.Converters
{
    public class RTFViewer : DependencyObject
    {
        public static readonly DependencyProperty DocumentContentProperty =
            DependencyProperty.RegisterAttached("DocumentContent", typeof(String), typeof(RTFViewer),
                new FrameworkPropertyMetadata
                {
                    BindsTwoWayByDefault = true,
                    PropertyChangedCallback = (obj, e) =>
                    {
                        // The property must only be attached to a RichTextBox, because this cast
                        // throws for any other object.
                        var richTextBox = (System.Windows.Controls.RichTextBox)obj;

                        string documentContent = GetDocumentContent(richTextBox);

                        var doc = new System.Windows.Documents.FlowDocument();
                        var range = new System.Windows.Documents.TextRange(doc.ContentStart, doc.ContentEnd);
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(documentContent)))
                        {
                            System.IO.StreamReader reader = new System.IO.StreamReader(stream);
                            string rtfText = reader.ReadToEnd();

                            // ReadToEnd left the stream at its end, so it is rewound to let Load
                            // read the RTF from the first byte.
                            stream.Position = 0;
                            // Selecting everything first makes Load replace the whole existing
                            // document rather than insert at the caret.
                            richTextBox.SelectAll();
                            richTextBox.Selection.Load(stream, System.Windows.DataFormats.Rtf);
                        }
                    }
                });

        /// <summary>
        /// XAML uses this getter and the setter below to read and write the attached property.
        /// </summary>
        public static string GetDocumentContent(DependencyObject obj)
        {
            return (string)obj.GetValue(DocumentContentProperty);
        }
        public static void SetDocumentContent(DependencyObject obj, string value)
        {
            obj.SetValue(DocumentContentProperty, value);
        }
    }
}
