/*
 * Shows either the terms of use or a shorter privacy notice in the same dialog, rendered into a
 * FlowDocument from plain text that uses a small markup. When a TermsAcceptanceStore is passed in,
 * the Accept button records acceptance and closes the dialog with DialogResult true. Without a
 * store the dialog is view-only. The privacy link opens a second instance of the window in
 * privacy-only mode as a modal child.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using ScreenRecorder.Legal;

namespace ScreenRecorder.Views
{
    public partial class TermsWindow : Window
    {
        private readonly TermsAcceptanceStore? _acceptance;

        public TermsWindow(TermsAcceptanceStore? acceptance = null, bool privacyOnly = false)
        {
            InitializeComponent();
            _acceptance = acceptance;
            // The window is capped at the work-area height minus 32 but never below MinHeight. For
            // example, a 1040-high work area gives 1008. This uses MinHeight as set in XAML,
            // before privacy mode lowers it.
            MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 32);
            RevisionText.Text = $"Редакция от {LegalDocuments.TermsRevision}";
            // A null store means nothing can be recorded, so the accept button is hidden and the
            // exit button is relabelled to read as a plain close.
            if (acceptance == null)
            {
                AcceptButton.Visibility = Visibility.Collapsed;
                ExitButton.Content = "Закрыть";
            }
            // Privacy mode replaces the heading and revision line and empties and disables the
            // privacy link, so this window cannot open yet another copy of itself.
            if (privacyOnly)
            {
                MinHeight = 300;
                Height = 360;
                Heading.Text = "Конфиденциальность";
                Title = "Конфиденциальность — ScreenRecorder";
                RevisionText.Text = LegalDocuments.PrivacyStatus;
                PrivacyLink.Inlines.Clear();
                PrivacyLink.IsEnabled = false;
                PrivacySeparator.Text = "";
                PrivacyStatus.Visibility = Visibility.Collapsed;
            }
            // PrivacyText joins its three messages by blank lines so that CreateDocument turns
            // each one into its own paragraph.
            DocumentViewer.Document = CreateDocument(privacyOnly ? LegalDocuments.PrivacyText : LegalDocuments.TermsText);
        }

        /// <summary>
        /// Blocks are separated by a blank line, with LF or CRLF endings. A block starting with "#
        /// " becomes a 17pt bold heading; in other blocks **text** becomes bold. For example, "a
        /// **b** c" gives Run "a ", Bold "b", Run " c".
        /// </summary>
        private FlowDocument CreateDocument(string text)
        {
            var document = new FlowDocument
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13.0,
                LineHeight = 20.0,
                Foreground = (System.Windows.Media.Brush)FindResource("TextLightBrush"),
                PagePadding = new Thickness(16),
                TextAlignment = TextAlignment.Left,
                ColumnWidth = double.PositiveInfinity
            };

            // Trimming first avoids an empty leading or trailing paragraph. The separator pattern
            // also accepts blank lines that contain only spaces or tabs.
            foreach (var raw in Regex.Split(text.Trim(), @"\r?\n\s*\r?\n"))
            {
                var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };
                if (raw.StartsWith("# "))
                {
                    // Only the two-character marker is removed; ** inside a heading is not parsed
                    // and stays as literal text.
                    paragraph.Inlines.Add(new Bold(new Run(raw.Substring(2))));
                    paragraph.FontSize = 17.0;
                }
                else
                {
                    var last = 0;
                    // The lazy match pairs each ** with the nearest closing ** and cannot cross a
                    // line break. A ** with no partner stays as literal text.
                    foreach (Match match in Regex.Matches(raw, @"\*\*(.+?)\*\*"))
                    {
                        paragraph.Inlines.Add(new Run(raw.Substring(last, match.Index - last)));
                        paragraph.Inlines.Add(new Bold(new Run(match.Groups[1].Value)));
                        last = match.Index + match.Length;
                    }
                    // Adds the text after the last bold span, or the whole block when there was no
                    // match.
                    paragraph.Inlines.Add(new Run(raw.Substring(last, raw.Length - last)));
                }
                document.Blocks.Add(paragraph);
            }
            return document;
        }

        /// <summary>
        /// Storage failures are shown in ErrorText and the window stays open for another try; any
        /// other exception is not caught here.
        /// </summary>
        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            if (_acceptance == null) return;
            try
            {
                _acceptance.Accept();
                // Setting DialogResult closes the window, which works only when it was opened with
                // ShowDialog.
                DialogResult = true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ErrorText.Text = "Не удалось сохранить принятие условий. Проверьте доступ к папке данных приложения.";
            }
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e) => Close();
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
        { new TermsWindow(privacyOnly: true) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog(); }
        private void SupportLink_Click(object sender, RoutedEventArgs e)
        { Process.Start(new ProcessStartInfo(LegalDocuments.SupportUri) { UseShellExecute = true }); }
    }
}
