/*
 * A text-and-attachment chat window for Jalmera. Typed text plus photos or one PDF, gathered by
 * button, Ctrl+V or drag-and-drop, are held in _attachments and shown as removable chips. On send,
 * SendAsync imports each photo into the voice case and passes only the last one to the
 * conversation. It opens any PDF on the technical panel, then sends the question with explanatory
 * notes through _main.Voice. Replies arrive through the ReplySpoken event and are appended to the
 * log on the UI thread; the handler is detached when the window closes.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jalmera.Services;

namespace Jalmera.Presentation;

/// <summary>Write to Jalmera: a question in text, with optional photos attached. Jalmera receives them as images in
/// the same conversation and answers by voice; the reply is also written here.</summary>
public sealed class AskWindow : Window
{
    /// <summary>
    /// Counts only image attachments; the single PDF slot is separate, so up to five photos plus
    /// one PDF can be pending.
    /// </summary>
    public const int MaxPhotos = 5;

    /// <summary>
    /// Compared against lowercased extensions, so ".JPG" and ".jpg" both match.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];

    private readonly MainWindow _main;
    private readonly TextBox _input;
    private readonly StackPanel _log;
    private readonly ScrollViewer _logScroll;
    private readonly WrapPanel _chips;
    private readonly TextBlock _status = new()
    {
        Foreground = Brushes.Aquamarine,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0)
    };
    private readonly Button _send = new()
    {
        Padding = new Thickness(14, 6, 14, 6),
        Margin = new Thickness(6, 0, 0, 0),
        FontWeight = FontWeights.SemiBold
    };
    /// <summary>
    /// Pending attachments for the next message. At most one entry has Pdf set. The list is cleared
    /// only after a successful send.
    /// </summary>
    private readonly List<Attachment> _attachments = [];
    /// <summary>
    /// Kept in a field so the exact same delegate instance can be removed from ReplySpoken on
    /// Closed.
    /// </summary>
    private readonly Action<string> _onReply;
    /// <summary>
    /// Guards against overlapping sends, since both the Enter key and the button start SendAsync
    /// without waiting.
    /// </summary>
    private bool _sending;

    public AskWindow(MainWindow main)
    {
        _main = main;
        Title = Presentation.Language.T("Escribir a Jalmera", "Write to Jalmera");
        Width = 520;
        Height = 560;
        MinWidth = 380;
        MinHeight = 360;
        Background = Backdrop.Brush;
        Foreground = Brushes.WhiteSmoke;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        Topmost = true;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AllowDrop = true;

        var root = new DockPanel { Margin = new Thickness(12) };

        var intro = new TextBlock
        {
            Text = Presentation.Language.T(
                "Escribe tu pregunta. Puedes adjuntar fotos o un PDF (botón, Ctrl+V o arrastrándolos aquí). Jalmera responde por voz y la respuesta queda escrita abajo.",
                "Type your question. You can attach photos or a PDF (button, Ctrl+V or drag them here). Jalmera answers by voice and the answer is also written below."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Brushes.LightSteelBlue,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        _chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        footer.Children.Add(_chips);

        _input = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 70,
            MaxHeight = 160,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 4000,
            FontSize = 15,
            Padding = new Thickness(6),
            Background = new SolidColorBrush(Color.FromRgb(18, 28, 40)),
            Foreground = Brushes.WhiteSmoke,
            CaretBrush = Brushes.WhiteSmoke,
            BorderBrush = Brushes.SlateGray
        };
        // Preview stage catches Enter before the TextBox, which has AcceptsReturn, would insert a
        // newline.
        _input.PreviewKeyDown += OnInputKey;
        AutomationProperties.SetName(_input, Presentation.Language.T("Pregunta para Jalmera", "Question for Jalmera"));
        AutomationProperties.SetAutomationId(_input, "AskInput");
        footer.Children.Add(_input);

        var buttons = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var attach = new Button
        {
            Content = Presentation.Language.T("📎 Adjuntar foto o PDF", "📎 Attach photo or PDF"),
            Padding = new Thickness(10, 6, 10, 6)
        };
        attach.Click += (_, _) => PickFiles();
        AutomationProperties.SetAutomationId(attach, "AskAttach");
        _send.Content = Presentation.Language.T("Enviar a Jalmera", "Send to Jalmera");
        _send.Click += async (_, _) => await SendAsync();
        AutomationProperties.SetAutomationId(_send, "AskSend");
        // Docked right and added first, so the attach button, added after it, takes the remaining
        // space and is pinned left.
        DockPanel.SetDock(_send, Dock.Right);
        buttons.Children.Add(_send);
        buttons.Children.Add(attach);
        attach.HorizontalAlignment = HorizontalAlignment.Left;
        footer.Children.Add(buttons);

        footer.Children.Add(new TextBlock
        {
            Text = Presentation.Language.T(
                "Enter envía · Shift+Enter nueva línea · Ctrl+V pega una imagen o archivos",
                "Enter sends · Shift+Enter new line · Ctrl+V pastes an image or files"),
            FontSize = 11,
            Foreground = Brushes.SlateGray,
            Margin = new Thickness(0, 4, 0, 0)
        });

        footer.Children.Add(_status);

        _logScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _log = new StackPanel()
        };
        // Added last, so with DockPanel's default last-child fill the log takes whatever height
        // remains between intro and footer.
        root.Children.Add(new Border
        {
            Child = _logScroll,
            BorderBrush = Brushes.SlateGray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 8),
            Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0))
        });

        Content = root;

        DragOver += (_, e) =>
        {
            // Advertises Copy only for file lists or bitmaps; any other dragged data shows the
            // no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Bitmap)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            // A file list is preferred over a bitmap when both are present. Unsupported file types
            // still go to AddFiles, which reports them as skipped.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                AddFiles(files);
            else if (e.Data.GetData(DataFormats.Bitmap) is BitmapSource image)
                AddBitmap(image);
        };

        // Marshals onto this window's dispatcher, so OnReply touches controls on the UI thread
        // whichever thread raises ReplySpoken.
        _onReply = said => Dispatcher.BeginInvoke(() => OnReply(said));
        _main.Voice.ReplySpoken += _onReply;
        // Without this, the voice service would keep calling into, and holding, a closed window.
        Closed += (_, _) => _main.Voice.ReplySpoken -= _onReply;
        Loaded += (_, _) => _input.Focus();
        // Collapses the empty chip row from the start.
        RefreshChips();
    }

    private void OnInputKey(object sender, KeyEventArgs e)
    {
        // Shift+Enter is not handled here, so the TextBox inserts a newline as usual.
        if (e.Key == Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            // Fire-and-forget; SendAsync reports failures through the status line and the _sending
            // flag blocks repeats.
            _ = SendAsync();
        }
        else if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Ctrl+V with files copied (Explorer) or an image pasted (screenshot): take it as attachment.
            try
            {
                // Files are checked before images, so copying files in Explorer attaches them. If
                // neither is present, Handled stays false and ordinary text paste proceeds.
                if (Clipboard.ContainsFileDropList())
                {
                    AddFiles(Clipboard.GetFileDropList().Cast<string>());
                    e.Handled = true;
                }
                else if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
                {
                    AddBitmap(image);
                    e.Handled = true;
                }
            }
            catch (ExternalException)
            {
                // Clipboard briefly held by another program.
                Status(Presentation.Language.T("No se pudo leer el portapapeles. Inténtalo otra vez.", "The clipboard could not be read. Try again."));
                // Marked handled so the TextBox does not also try to paste from the same
                // clipboard.
                e.Handled = true;
            }
        }
    }

    /// <summary>Picks photos or a PDF from disk.</summary>
    private void PickFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Presentation.Language.T("Adjuntar fotos o PDF para Jalmera", "Attach photos or PDF for Jalmera"),
            Multiselect = true,
            Filter = Presentation.Language.T("Fotos y PDF", "Photos and PDF") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.pdf|" +
                     "PDF|*.pdf|" + Presentation.Language.T("Imágenes", "Images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff"
        };
        // ShowDialog returns a nullable bool; only true means the user confirmed a selection.
        if (dialog.ShowDialog(this) == true)
            AddFiles(dialog.FileNames);
    }

    /// <summary>Keeps images and at most one PDF (latest wins), up to <see cref="MaxPhotos"/> photos, skipping the rest.</summary>
    private void AddFiles(IEnumerable<string> files)
    {
        var skipped = new List<string>();
        foreach (var file in files)
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            var name = Path.GetFileName(file);
            if (extension == ".pdf")
            {
                // Latest PDF wins. Dropping a.pdf and then b.pdf leaves only b.pdf, and photos are
                // unaffected.
                _attachments.RemoveAll(a => a.Pdf);
                _attachments.Add(new Attachment(name, file, null, true));
            }
            else if (ImageExtensions.Contains(extension))
            {
                // With 4 photos pending and 3 images dropped, the first becomes the fifth and the
                // other two are listed as skipped.
                if (_attachments.Count(a => !a.Pdf) >= MaxPhotos)
                    skipped.Add(name);
                else
                    _attachments.Add(new Attachment(name, file, null, false));
            }
            else
                skipped.Add(name);
        }

        RefreshChips();
        // An empty string clears any earlier warning when everything was accepted.
        Status(skipped.Count == 0
            ? ""
            : Presentation.Language.T("No adjuntado (solo fotos o PDF, máximo " + MaxPhotos + " fotos): ", "Not attached (photos or PDF only, at most " + MaxPhotos + " photos): ")
              + string.Join(", ", skipped));
    }

    private void AddBitmap(BitmapSource bitmap)
    {
        if (_attachments.Count(a => !a.Pdf) >= MaxPhotos)
        {
            Status(Presentation.Language.T($"Máximo {MaxPhotos} fotos por mensaje.", $"At most {MaxPhotos} photos per message."));
            return;
        }
        // Freezing makes the bitmap immutable, so it can later be handed to other threads when
        // saved.
        if (bitmap.CanFreeze && !bitmap.IsFrozen) bitmap.Freeze();
        // Path is null here, which tells SendAsync to save the in-memory bitmap instead of
        // importing a file.
        _attachments.Add(new Attachment(Presentation.Language.T("Imagen pegada ", "Pasted image ") + DateTime.Now.ToString("HH:mm:ss"), null, bitmap, false));
        RefreshChips();
        Status("");
    }

    private void RefreshChips()
    {
        // The chip row is rebuilt from scratch on every change, so it always mirrors _attachments.
        _chips.Children.Clear();
        // The remove closure captures the attachment itself, never an index.
        foreach (var attachment in _attachments.ToArray())
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = (attachment.Pdf ? "📄 " : "🖼 ") + attachment.Name,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 300,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var remove = new Button
            {
                Content = "×",
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(6, 0, 0, 0),
                ToolTip = Presentation.Language.T("Quitar", "Remove")
            };
            remove.Click += (_, _) =>
            {
                // Attachment is a record, so Remove matches by value. Two identical entries, such
                // as the same file added twice, are interchangeable and one is removed per click.
                _attachments.Remove(attachment);
                RefreshChips();
            };
            row.Children.Add(remove);
            _chips.Children.Add(new Border
            {
                Child = row,
                BorderBrush = Brushes.SlateGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 2, 2),
                Margin = new Thickness(0, 0, 6, 4)
            });
        }
        _chips.Visibility = _attachments.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task SendAsync()
    {
        // A send already in progress makes this call a no-op.
        if (_sending) return;
        var text = _input.Text.Trim();
        // A message needs either text or at least one attachment.
        if (text.Length == 0 && _attachments.Count == 0)
        {
            Status(Presentation.Language.T("Escribe una pregunta o adjunta una foto o un PDF.", "Type a question or attach a photo or a PDF."));
            return;
        }
        _sending = true;
        _send.IsEnabled = false;
        Status(Presentation.Language.T("Preparando…", "Preparing…"));
        // Snapshot, so chips removed while awaiting below do not change what is being sent.
        var attachments = _attachments.ToArray();
        try
        {
            // The case is obtained before any photo is saved, because every import below needs its
            // id.
            var caseId = _main.EnsureVoiceCase();
            var notes = new List<string>();
            var photoNames = new List<string>();
            CaseAsset? lastPhoto = null;
            // Each photo is stored in the case: pasted bitmaps through SaveCapture, files through
            // Import. Only the last one is then shown in the conversation.
            foreach (var photo in attachments.Where(a => !a.Pdf))
            {
                lastPhoto = photo.Bitmap is { } bitmap
                    ? _main.SaveCapture(bitmap, caseId, "clipboard")
                    : _main.Cases.Import(caseId, photo.Path!, "photo", null);
                photoNames.Add(photo.Name);
            }
            if (lastPhoto != null)
            {
                await _main.UsePhotoAsync(caseId, lastPhoto.Id, false);
                // The case keeps showing the LAST photo; more than one arrives here as text, never dropped silently.
                notes.Add(photoNames.Count == 1
                    ? Presentation.Language.T("(Adjunté la foto «" + photoNames[0] + "»: va con este mensaje.)", "(I attached the photo “" + photoNames[0] + "”: it comes with this message.)")
                    : Presentation.Language.T($"(Adjunté {photoNames.Count} fotos al caso: {string.Join(", ", photoNames)}. La última va con este mensaje; las demás están en las fotos del caso.)",
                                 $"(I attached {photoNames.Count} photos to the case: {string.Join(", ", photoNames)}. The last one comes with this message; the others are in the case photos.)"));
            }

            var pdf = attachments.FirstOrDefault(a => a.Pdf);
            if (pdf != null)
            {
                Status(Presentation.Language.T("Abriendo el PDF en el panel técnico…", "Opening the PDF in the technical panel…"));
                // The PDF is opened on the technical panel.
                var (state, pages) = await _main.ShowTechnicalPanel().OpenLocalPdfAsync(pdf.Path!);
                // On failure the send stops, but photos already imported stay in the case. Input
                // and chips are kept, and finally re-enables the button for a retry.
                if (state != "ok")
                {
                    Status(state == "too-large"
                        ? Presentation.Language.T("El PDF pesa más de 100 MB; no se adjuntó.", "The PDF is larger than 100 MB; it was not attached.")
                        : Presentation.Language.T("Windows no pudo abrir ese PDF; no se adjuntó.", "Windows could not open that PDF; it was not attached."));
                    return;
                }
                notes.Add(Presentation.Language.T($"(Adjunté el PDF «{pdf.Name}», {pages} páginas. Está abierto en el panel técnico, página 1: míralo en el panel para responder.)", $"(I attached the PDF “{pdf.Name}”, {pages} pages. It is open in the technical panel, page 1: look at it on the panel to answer.)"));
            }

            // An attachment-only message gets a default question so the conversation never
            // receives an empty prompt.
            var question = text.Length > 0 ? text : Presentation.Language.T("Analiza lo que adjunté.", "Analyze what I attached.");
            // Example: "What is this?" with one photo becomes the question, a newline, then the
            // one-photo note.
            var message = notes.Count == 0 ? question : question + "\n" + string.Join("\n", notes);
            Status(Presentation.Language.T("Enviando a Jalmera…", "Sending to Jalmera…"));
            // No cancellation token is passed, so the send cannot be cancelled from this window.
            var outcome = await _main.Voice.SendTypedAsync(message, CancellationToken.None);
            // Any non-"ok" outcome keeps the input and attachments so the user can resend
            // unchanged.
            if (outcome != "ok")
            {
                Status(outcome switch
                {
                    "paused" => Presentation.Language.T("La conversación está en pausa. Reanúdala en la barra y vuelve a enviar.", "The conversation is paused. Resume it on the bar and send again."),
                    "not-realtime" => Presentation.Language.T("Esta conexión de voz no admite preguntas escritas.", "This voice connection does not accept typed questions."),
                    _ => Presentation.Language.T("Jalmera no pudo abrir la conversación. Revisa la conexión y vuelve a enviar.", "Jalmera could not open the conversation. Check the connection and send again.")
                });
                return;
            }

            // The log shows the typed text, or the default question if none was typed, with the
            // names of all attachments sent.
            AddLine(Presentation.Language.T("Tú", "You"), text.Length > 0 ? text : question, attachments.Select(a => a.Name).ToArray(), Brushes.LightSkyBlue);
            // Input and attachments are cleared only on success, after the log entry is written.
            _input.Clear();
            _attachments.Clear();
            RefreshChips();
            Status(Presentation.Language.T("Enviado. Jalmera está respondiendo…", "Sent. Jalmera is answering…"));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException
                                        or NotSupportedException or HttpRequestException)
        {
            // Only the listed exception types are caught here; any other type propagates out of
            // SendAsync.
            Status(Presentation.Language.Error(ex));
        }
        finally
        {
            // Runs on every path, including the early returns, so the button is never left
            // disabled.
            _sending = false;
            _send.IsEnabled = true;
            _input.Focus();
        }
    }

    /// <summary>Writes down what Jalmera answered.</summary>
    private void OnReply(string said)
    {
        // Clears the "answering" status once a reply has been written.
        AddLine("Jalmera", said, [], Brushes.WhiteSmoke);
        Status("");
    }

    private void AddLine(string who, string text, string[] attachments, Brush color)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Foreground = color };
        block.Inlines.Add(new System.Windows.Documents.Run(who + ": ") { FontWeight = FontWeights.SemiBold });
        block.Inlines.Add(new System.Windows.Documents.Run(text));
        if (attachments.Length > 0)
            block.Inlines.Add(new System.Windows.Documents.Run("\n📎 " + string.Join(", ", attachments))
            {
                FontSize = 12,
                Foreground = Brushes.LightSteelBlue
            });
        _log.Children.Add(block);
        while (_log.Children.Count > 200) _log.Children.RemoveAt(0);
        // Keeps the newest line visible after each addition.
        _logScroll.ScrollToEnd();
    }

    private void Status(string text) => _status.Text = text;

    /// <summary>
    /// Either Path (file attachment) or Bitmap (pasted or dropped image) is set, not both. Pdf
    /// marks the single PDF slot.
    /// </summary>
    private sealed record Attachment(string Name, string? Path, BitmapSource? Bitmap, bool Pdf);
}
