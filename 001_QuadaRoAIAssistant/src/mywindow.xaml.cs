/*
 * Drives a small always-available chat window that sends typed or FAQ-picked questions to a web
 * endpoint and renders the answers, with copy and thumbs-up/down feedback buttons, in a flow
 * document. The constructor restores saved window settings and a numeric id from the command line,
 * starts a FAQ download and a one-minute process watchdog, and holds all input behind an agreement
 * panel. AskButton_ClickAsync and FeedBackClicked both build the same per-day session id from
 * _lFdcn, sign their request body through StringGenerator.GenerateStrings, and post to DefaultUrl
 * or a path derived from it. Answered exchanges collect in _chatHistory until btnSave_Click merges
 * them into a dated JSON file under SaveFilePath. OnClosing writes placement and display settings
 * back through SettingsHelper.
 */
using System.Net.Http;
using System.Text;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using QuadaRo.AIAssistant.Dialogs;
using QuadaRo.AIAssistant.Models;
using QuadaRo.AIAssistant.Utils;
using QuadaRo.SemanticLogging.Platform;

namespace QuadaRo.AIAssistant
{
    /// <summary>
    /// Interaction logic for mywindow.xaml
    /// </summary>
    public partial class mywindow : Window
    {
        /// <summary>
        /// Shared by every instance of the window; it gives each answer's three buttons a common
        /// name suffix and is advanced once per answer, when the thumbs-down button is built.
        /// </summary>
        private static int iCounter = 0;

        public ObservableCollection<FAQHolder> FaqItems { get; set; }

        /// <summary>
        /// Loaded in the constructor, edited by the settings dialog, and written back in OnClosing;
        /// the brushes and font sizes used when rendering messages are read from it.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Fires every minute on a thread-pool thread to run KillIfNoPlatform; it is stopped and
        /// disposed in OnClosing.
        /// </summary>
        private System.Timers.Timer _platformCheckTimer;
        /// <summary>
        /// Placeholder text shown in the question box; it is cleared on focus, and a question equal
        /// to it is never sent.
        /// </summary>
        private string DefaultQuestion = "What would you like to ask QuadaRo today?";
        /// <summary>
        /// Endpoint for questions, read once in the constructor; FeedBackClicked derives its
        /// feedback endpoint from it by a path replacement.
        /// </summary>
        private readonly string DefaultUrl;

        /// <summary>
        /// Brushes for different text elements.
        /// </summary>
        private Brush _fontBrush;
        private Brush _identifierBrush;
        private Brush _aiAssistBrush;

        /// <summary>
        /// Dictionary to store chat history.
        /// </summary>
        private Dictionary<string, string> _chatHistory = new Dictionary<string, string>();
        /// <summary>
        /// Replaced in the constructor by the FAQ model's TSVersion; only its major and minor parts
        /// are used, to build SaveFilePath.
        /// </summary>
        private Version _tsVersion = new Version("10.0.00.0000");
        /// <summary>
        /// Keeps the value 123123 unless the third comma-separated field of the first argument
        /// decodes to a 64-bit number; it prefixes every session id, so 123123 gives ids like
        /// "123123-" followed by the date as yyyyMMdd.
        /// </summary>
        private long _lFdcn = 123123;

        /// <summary>
        /// Folder for saved chat history, also shown in the save button's tooltip; btnSave_Click
        /// creates it before writing.
        /// </summary>
        public string SaveFilePath = string.Empty;

        public mywindow(string[] args)
        {
            InitializeComponent();

            // Undoes any maximize straight away, so the window can only be normal or minimized.
            StateChanged += (s, e) =>
            {
                if (this.WindowState == WindowState.Maximized)
                {
                    this.WindowState = WindowState.Normal;
                }
            };

            // The timer keeps running until OnClosing disposes it, so the process check repeats
            // every 60 seconds for the window's lifetime.
            _platformCheckTimer = new System.Timers.Timer(1000 * 60); // 60 seconds
            _platformCheckTimer.Elapsed += (s, e) =>
            {
                KillIfNoPlatform();
            };
            _platformCheckTimer.AutoReset = true;
            _platformCheckTimer.Start();

            // Read once here; both request handlers depend on it, and FeedBackClicked expects it
            // to contain "/invoke-help".
            DefaultUrl = StringGenerator.GetProperty("Url");
            // The single placeholder entry stays visible until the download returns at least one
            // FAQ.
            FaqItems = new ObservableCollection<FAQHolder>() { new FAQHolder() { Question = "Waiting..." } }; // Default item while loading
            // DataContext is set after FaqItems exists, so bindings to FaqItems resolve to this
            // collection.
            DataContext = this;

            // Expects the first argument to be comma-separated, with a Base64 string in the third
            // field whose first eight bytes become _lFdcn. Missing arguments, too few fields, bad
            // Base64 or fewer than eight bytes all throw and are ignored, leaving the default
            // value.
            try
            {
                string[] parts = args[0].Split(',');
                _lFdcn = BitConverter.ToInt64(Convert.FromBase64String(parts[2]), 0);
            }
            catch (Exception )
            {
                //ignore
            }

            // The flag is forced to false after loading, so the agreement panel below is shown on
            // every start, whatever was saved.
            _settings = SettingsHelper.Load(args);
            _settings.IsDisclaimerAccepted = false;

            // Restores the position, size, topmost state and FAQ expander state that OnClosing
            // saved last time.
            this.Top = _settings.Top;
            this.Left = _settings.Left;
            this.Width = _settings.Width;
            this.Height = _settings.Height;
            this.Topmost =_settings.IsTopmost;
            this.TopExpander.IsExpanded = _settings.IsFaqExpanded;

            // Must run before any message is added, because AddMessage and AddHighlightedMessage
            // read the brushes it creates.
            SetCustomSettings();

            // Starts every session with an empty answer area; earlier chats are never reloaded
            // into the view.
            AnswerRichTextBox.Document.Blocks.Clear();
            QuestionTextBox.Text = DefaultQuestion;

            var model = new FaqModel();
            // The continuation runs on a worker thread. A null result leaves the placeholder in
            // place, and reading t.Result rethrows if the download task faulted.
            model.DownloadFAQAsync().ContinueWith((t) =>
            {
                if (t.Result != null)
                {
                    // FaqItems is bound to the UI, so it is changed only on the dispatcher thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // An empty list also keeps the "Waiting..." item rather than leaving the
                        // expander blank.
                        if (t.Result.Any())
                        {
                            this.FaqItems.Clear();
                            foreach (var faq in t.Result)
                            {
                                this.FaqItems.Add(faq);
                            }
                        }
                    });
                }
            });
            // Read straight after the download is started, without waiting for it, and used below
            // only to build the history folder path.
            _tsVersion = model.TSVersion;

            // The expander is closed as well as disabled, so FAQ links cannot be clicked before
            // agreement.
            if (!_settings.IsDisclaimerAccepted)
            {
                TopExpander.IsExpanded = false;
                FloatingAgreePanel.Visibility = Visibility.Visible;
            }
            else
            {
                FloatingAgreePanel.Visibility = Visibility.Collapsed;
            }
            // With the flag false this disables the question box and hides the ask and settings
            // buttons until FloatingAgree_Click enables them.
            EnableDisableActionableItems(_settings.IsDisclaimerAccepted);

            // Builds the history folder from the local application data folder, a fixed subpath
            // and the major.minor version; for version 10.0 the path ends in "\10.0\Logs".
            SaveFilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            SaveFilePath = Path.Combine(SaveFilePath, $"QuadaRo Technologies\\QuadaRo\\{_tsVersion.Major}.{_tsVersion.Minor}\\Logs");
            btnSave.ToolTip = "History saved at "+ SaveFilePath;

        }

        /// <summary>
        /// Switches every control that can start a request or open settings between usable and
        /// blocked; the agreement buttons and the close button are not touched.
        /// </summary>
        private void EnableDisableActionableItems(bool enable)
        {
            QuestionTextBox.IsEnabled = enable;
            AskButton.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
            btnSettings.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
            TopExpander.IsEnabled = enable;
        }

        /// <summary>
        /// Acceptance is held in memory only for this session; because the constructor resets it,
        /// OnClosing saves it but it never carries over.
        /// </summary>
        private void FloatingAgree_Click(object sender, RoutedEventArgs e)
        {
            this.FloatingAgreePanel.Visibility = Visibility.Collapsed;
            _settings.IsDisclaimerAccepted = true;
            EnableDisableActionableItems(true);
        }

        /// <summary>
        /// Declining takes the same path as the close button, so the exit event is still logged
        /// before the window closes.
        /// </summary>
        private void FloatingDisagree_Click(object sender, RoutedEventArgs e)
        {
            CloseButton_Click(null, null);
        }

        /// <summary>
        /// Applies custom settings such as background color, font colors, and font size.
        /// </summary>
        private void SetCustomSettings()
        {
            // Background
            Brush bgbrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_settings.BackgroundColor ?? "#FF32333D"));
            // Any missing colour falls back to a fixed value, but a value that ColorConverter
            // cannot parse throws, and this method runs inside the constructor.
            AnswerRichTextBox.Background = bgbrush;

            Color selectionbg = (Color)ColorConverter.ConvertFromString(_settings.AIAssistBackColor ?? "#FF50545C");
            _aiAssistBrush = new SolidColorBrush(selectionbg);

            // Identifier colors
            Color identifier = (Color)ColorConverter.ConvertFromString(_settings.IdentifierColor ?? "#FF00BFFF");
            _identifierBrush = new SolidColorBrush(identifier);

            // Font color
            Color fnt = (Color)ColorConverter.ConvertFromString(_settings.ForegroundColor ?? "#FFFFFF");
            _fontBrush = new SolidColorBrush(fnt);

            // Ensure FlowDocument exists
            if (AnswerRichTextBox.Document == null)
            {
                // Only used if the viewer has no document yet; an existing document keeps its own
                // font size and colours, and only each added message gets the brushes.
                AnswerRichTextBox.Document = new FlowDocument
                {
                    FontSize = _settings.FontSize,
                    Foreground = _fontBrush,
                    Background = bgbrush
                };
            }

            // The FAQ expander and the main dock use the same background as the answer area.
            TopExpander.Background = mainDock.Background = bgbrush;
            TopExpander.Foreground = _fontBrush;
        }

        /// <summary>
        /// Handles window closing, saves settings, and disposes timers.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Settings are saved whether or not a handler has set e.Cancel, so placement is
            // written even if the close is later cancelled.
            base.OnClosing(e);

            // Stopping the timer first keeps a pending tick from calling Shutdown while the window
            // is closing.
            _platformCheckTimer?.Stop();
            _platformCheckTimer?.Dispose();

            _settings.IsTopmost = this.Topmost;
            // When the window is minimized, RestoreBounds is saved in place of the live bounds, so
            // the next start does not open at the minimized position.
            var bounds = (this.WindowState == WindowState.Normal) ? new Rect(this.Left, this.Top, this.Width, this.Height) : this.RestoreBounds;
            _settings.Top = bounds.Top;
            _settings.Left = bounds.Left;
            _settings.Width = bounds.Width;
            _settings.Height = bounds.Height;
            _settings.IsFaqExpanded = this.TopExpander.IsExpanded;

            // Persists the topmost, placement and FAQ expander state along with any colours
            // changed in the settings dialog.
            SettingsHelper.SaveSettings(_settings);
        }

        /// <summary>
        /// Records the exit through the logging event source before closing; if that throws, the
        /// error goes to the file log and the window still closes.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var eventSource = new AIAssistantEventSource();
                eventSource.ApplicationExit();
            }
            catch(Exception ex)
            {
                FileOperations.Log(LogLevel.Error, $"Error: {ex.Message}\r\nStack: {ex.StackTrace}");
            }
            Close();
        }

        /// <summary>
        /// Lets the window be dragged from a border, since the event is wired to a border element
        /// rather than a title bar.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only allow dragging if left button is pressed and not right button
            if (e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed) return;

            // DragMove throws unless the left button is down, so this guard comes before the call.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Asynchronously sends the question to the API and adds the response to the chat.
        /// </summary>
        private async void AskButton_ClickAsync(object sender, RoutedEventArgs e)
        {
            // The trimmed text is what gets sent, but the placeholder check compares the untrimmed
            // text; empty or whitespace-only input sends nothing.
            string userQuestion = QuestionTextBox.Text.Trim();
            if (!string.IsNullOrEmpty(userQuestion) && QuestionTextBox.Text != DefaultQuestion)
            {
                // The progress bar is hidden again after the try/catch, on success and on failure.
                this.LoadingProgressBar.Visibility = Visibility.Visible;

                // The box is cleared and the question echoed before the request is awaited, so the
                // question appears even if the call later fails.
                QuestionTextBox.Clear();
                AddMessage("You", userQuestion, true);

                try
                {
                    // Session ids change each day, for example 123123 becomes "123123-" plus the
                    // date as yyyyMMdd, so feedback sent later the same day uses the same id.
                    string sessionid = $"{_lFdcn}-{DateTime.Now.ToString("yyyyMMdd")}";
                    // The signature is computed over the exact question text that is posted as the
                    // body below, so the two must stay the same string.
                    var (token, signature) = StringGenerator.GenerateStrings(userQuestion, sessionid);

                    using (HttpClient client = new HttpClient())
                    {
                        // Add the HMAC token to the Authorization header
                        client.DefaultRequestHeaders.Add("Authorization", token);
                        client.DefaultRequestHeaders.Add("X-HMAC-Signature", signature);

                        // The raw question is sent with a JSON content type, not wrapped in a JSON
                        // object.
                        var content = new StringContent(userQuestion, Encoding.UTF8, "application/json");
                        HttpResponseMessage response = await client.PostAsync(DefaultUrl, content);
                        string responseString = await response.Content.ReadAsStringAsync();
                        string answer = string.Empty;
                        if (response.IsSuccessStatusCode)
                        {
                            // The reply is a JSON object whose "body" property holds a string or
                            // object that is deserialized a second time into JsonResponse.
                            var jsonobj = JsonConvert.DeserializeObject<JObject>(responseString);
                            if (jsonobj.ContainsKey("body"))
                            {
                                // Deserializing the body's text again means "body" may arrive as
                                // an escaped JSON string; a body that is not JSON throws and ends
                                // up in the catch below.
                                var jobj = JsonConvert.DeserializeObject<JsonResponse>(jsonobj["body"].ToString());
                                answer = jobj.message;
                                var session_id = jobj.session_id;
                                AddHighlightedMessage(jobj);
                                // Only replies that carry a session id are kept for saving, and
                                // they also turn the save button on.
                                if (!string.IsNullOrEmpty(session_id))
                                {
                                    SaveHistory(userQuestion, answer);
                                    btnSave.IsEnabled = true;
                                }
                            }
                            else
                            {
                                // A success status without a "body" property shows the raw reply
                                // text under a fixed code.
                                ShowMaintenanceMessage(responseString, "API-E5001");
                            }
                        }
                        else
                        {
                            // The code carries the HTTP status number, for example a 404 reply
                            // gives "API-404"; the reply text is shown when not empty.
                            ShowMaintenanceMessage(responseString, $"API-{(int)response.StatusCode}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    FileOperations.Log(LogLevel.Error, $"Error: {ex.Message}\r\nStack: {ex.StackTrace}");
                    // Network, parse or null-reference failures are logged with their stack and
                    // shown as a generic maintenance panel.
                    ShowMaintenanceMessage(string.Empty, "API-E503");
                }

                // Runs after both the success and the error paths, since every exception is caught
                // above.
                this.LoadingProgressBar.Visibility = Visibility.Collapsed;

                ScrollToEnd(AnswerRichTextBox);
            }
        }

        /// <summary>
        /// Searches the visual tree depth first and returns the first element of type T, checking a
        /// child before descending into it; it returns null when no match exists.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                    return t;

                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }
            return null;
        }

        /// <summary>
        /// Scrolls the document viewer to its last message by finding the ScrollViewer inside the
        /// viewer's template.
        /// </summary>
        private void ScrollToEnd(FlowDocumentScrollViewer viewer)
        {
            // Forces layout first so newly added blocks are measured; otherwise the scroll would
            // stop short of the latest message.
            viewer.UpdateLayout();
            var scrollViewer = FindVisualChild<ScrollViewer>(viewer);
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToEnd();
            }
        }

        /// <summary>
        /// Saves the chat question and answer in memory with a timestamp.
        /// </summary>
        private void SaveHistory(string question, string answer)
        {
            // Exchanges with an empty answer are never stored, so they are also never saved to
            // disk.
            if (string.IsNullOrEmpty(question) || string.IsNullOrEmpty(answer)) return;

            // The key is second-precision time plus the question, so asking the same question
            // twice within one second keeps only the later answer.
            string timestamp = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {question}"; // Timestamp + question
            _chatHistory[timestamp] = answer; // Store in dictionary
        }

        /// <summary>
        /// Appends one paragraph with a bold coloured "sender: " label; user messages are italic
        /// and right-aligned, other messages are left-aligned.
        /// </summary>
        private void AddMessage(string sender, string text, bool isUser)
        {
            Paragraph para = new Paragraph
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontStyle = isUser ? FontStyles.Italic : FontStyles.Normal,
                TextAlignment = isUser ? TextAlignment.Right : TextAlignment.Left,
                Margin = new Thickness(0, 5, 0, 5) // Add margin after message
            };

            // The label and the text use separate runs so they can take the identifier and font
            // brushes.
            Run user = new Run(sender + ": ")
            {
                FontWeight = FontWeights.Bold,
                Foreground = _identifierBrush
            };
            para.Inlines.Add(user);

            Run txt = new Run(text)
            {
                Foreground = _fontBrush
            };
            para.Inlines.Add(txt);

            // Every message is appended to the end, so the document holds the session's messages
            // in order.
            AnswerRichTextBox.Document.Blocks.Add(para);
        }

        /// <summary>
        /// Adds a red-bordered notice to the answer area instead of an answer; the code line sits
        /// under the message in bold red.
        /// </summary>
        private void ShowMaintenanceMessage(string message, string errorcode)
        {
            // An empty message, as passed from the exception handlers, is replaced with a fixed
            // maintenance notice.
            if (string.IsNullOrEmpty(message))
            {
                message = "System is under maintenance. Please try again later.";
            }

            // Main text
            TextBlock tb = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(10),
                Foreground = Brushes.White,
                FontSize = _settings.FontSize + 2,
                FontFamily = new FontFamily("Segoe UI"),
                TextWrapping = TextWrapping.Wrap
            };
            tb.Inlines.Add(new Run(message));

            // Error line in red
            tb.Inlines.Add(new LineBreak());
            // The code line uses the configured font size, while the message above it is two
            // points larger.
            tb.Inlines.Add(new Run("Code: " + errorcode)
            {
                Foreground = Brushes.Red,
                FontWeight = FontWeights.Bold,
                FontSize = _settings.FontSize
            });

            // Wrap in a bordered panel
            BlockUIContainer maintenancePanel = new BlockUIContainer
            {
                Child = new Border
                {
                    Background = _aiAssistBrush,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8),
                    BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Red,
                    Margin = new Thickness(0, 10, 0, 10),
                    Child = tb
                }
            };

            // Adding the notice as a block keeps it in the chat flow with the messages.
            AnswerRichTextBox.Document.Blocks.Add(maintenancePanel);
        }

        /// <summary>
        /// Adds the assistant's answer with copy and feedback buttons.
        /// </summary>
        /// <param name="response"></param>
        private void AddHighlightedMessage(JsonResponse response)
        {
            // The same answer text is rendered and captured by the copy button's handler.
            string answer = response.message;

            string messageId;
            // Feedback is keyed by message_id when the reply has one and falls back to session_id
            // otherwise.
            if (string.IsNullOrEmpty(response.message_id))
            {
                messageId = response.session_id;
            }
            else
            {
                messageId = response.message_id;
            }

            // Wraps the bubble to add space below each answer, and is hosted in a BlockUIContainer
            // because a flow document can hold UI elements only through such a container.
            StackPanel msgPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 0, 0, 12) // space after this answer
            };

            // “Assistant” label
            StackPanel contentPanel = new StackPanel { Orientation = Orientation.Vertical };
            TextBlock idLabel = new TextBlock
            {
                Text = "Assistant",
                Foreground = _identifierBrush,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            };
            contentPanel.Children.Add(idLabel);

            // URLs in the answer become clickable hyperlinks; the rest stays plain text.
            TextBlock tb = CreateTextBlockWithHyperlinks(answer);
            contentPanel.Children.Add(tb);

            StackPanel btnsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0,4,0,0)
            };
            // The copy, thumbs-up and thumbs-down buttons share the current iCounter suffix, so
            // one answer's buttons can be matched by name.
            Button btnCopy = new Button
            {
                Name = $"btnCopy_{iCounter}",
                Width = 20,
                Height = 20,
                ToolTip = "Copy to Clipboard",
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 4, 0), // spacing
                Content = new Image
                {
                    Source = new IconBitmapDecoder(
                            new Uri("pack://application:,,,/Images/Copy.ico"),
                            BitmapCreateOptions.None,
                            BitmapCacheOption.OnLoad
                        ).Frames[0],
                    Width = 16,
                    Height = 16
                }
            };
            // The lambda captures this answer's text, so each copy button copies its own answer,
            // not the latest one.
            btnCopy.Click += (s, e) => { Clipboard.SetText(answer); };
            // The tag's leading "1_" marks a thumbs-up; FeedBackClicked splits the tag at fixed
            // positions to read the vote and the message id.
            Button btnUp = new Button
            {
                Name = $"btnThumbsUp_{iCounter}",
                Width = 20,
                Height = 20,
                Tag = $"1_{messageId}",
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 4, 0), // spacing
                Content = new Image
                {
                    Source = new IconBitmapDecoder(
                            new Uri("pack://application:,,,/Images/thumbsup.ico"),
                            BitmapCreateOptions.None,
                            BitmapCacheOption.OnLoad
                        ).Frames[0],
                    Width = 16,
                    Height = 16
                }
            };
            btnUp.Click += FeedBackClicked;

            // The post-increment in this button's name advances iCounter only after all three
            // names have used the current value; the "0_" tag marks a thumbs-down.
            Button btnDown = new Button
            {
                Name = $"btnThumbsDown_{iCounter++}",
                Width = 20,
                Height = 20,
                Tag = $"0_{messageId}",
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Content = new Image
                {
                    Source = new IconBitmapDecoder(
                            new Uri("pack://application:,,,/Images/thumbsdown.ico"),
                            BitmapCreateOptions.None,
                            BitmapCacheOption.OnLoad
                        ).Frames[0],
                    Width = 16,
                    Height = 16
                }
            };
            btnDown.Click += FeedBackClicked;

            btnsPanel.Children.Add(btnCopy);
            btnsPanel.Children.Add(btnUp);
            btnsPanel.Children.Add(btnDown);

            contentPanel.Children.Add(btnsPanel);

            // - a rounded bubble to set it apart
            Border chatBubble = new Border
            {
                Background = _aiAssistBrush,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8),
                Child = contentPanel
            };

            msgPanel.Children.Add(chatBubble);

            // Wrap in a BlockUIContainer so RichTextBox can host it
            BlockUIContainer container = new BlockUIContainer(msgPanel);

            // The answer is appended after the user's question, which AddMessage added before the
            // request.
            AnswerRichTextBox.Document.Blocks.Add(container);
        }

        /// <summary>
        /// Sends one vote for the answer that owns the clicked button and disables that button only
        /// when the server accepts it.
        /// </summary>
        private async void FeedBackClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // Buttons without a string tag are ignored, so this handler only acts for the
                // feedback buttons built in AddHighlightedMessage.
                if (btn.Tag is string tag && !string.IsNullOrEmpty(tag))
                {
                    try
                    {
                        // Built the same way as in AskButton_ClickAsync, so a vote matches the
                        // question's session only if it is sent on the same day.
                        string sessionid = $"{_lFdcn}-{DateTime.Now.ToString("yyyyMMdd")}";
                        // The tag is split at fixed positions: for "1_abc", Substring(2) gives
                        // message id "abc" and Substring(0, 1) gives "1", sent as thumbed_up 1.
                        var jsonreq = JsonConvert.SerializeObject(new
                        {
                            session_id = sessionid,
                            message_id = tag.Substring(2),
                            thumbed_up = Convert.ToInt32(tag.Substring(0, 1))
                        });
                        // Here the serialized JSON is signed and posted, whereas
                        // AskButton_ClickAsync signs and posts the bare question.
                        var (token, signature) = StringGenerator.GenerateStrings(jsonreq, sessionid);

                        using (HttpClient client = new HttpClient())
                        {
                            // Add the HMAC token to the Authorization header
                            client.DefaultRequestHeaders.Add("Authorization", token);
                            client.DefaultRequestHeaders.Add("X-HMAC-Signature", signature);

                            var content = new StringContent(jsonreq, Encoding.UTF8, "application/json");
                            // The feedback endpoint is the question URL with "/invoke-help"
                            // replaced; if that segment is absent, the vote goes to the question
                            // URL unchanged.
                            string newurl = this.DefaultUrl.Replace("/invoke-help","/feedback");
                            HttpResponseMessage response = await client.PostAsync(newurl, content);
                            await response.Content.ReadAsStringAsync();
                            // A failure status leaves the button enabled so the vote can be tried
                            // again, and shows no message.
                            if (response.IsSuccessStatusCode)
                            {
                                btn.IsEnabled = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        FileOperations.Log(LogLevel.Error, $"Error: {ex.Message}\r\nStack: {ex.StackTrace}");
                        // Only exceptions produce a visible notice, with a code distinct from the
                        // question path's "API-E503".
                        ShowMaintenanceMessage(string.Empty, "API-E504");
                    }
                }
            }
        }

        /// <summary>
        /// Opens the settings dialog modally, centred on this window, and copies its values back
        /// only when it returns true.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            frmSettings dlg = new frmSettings();
            // The dialog gets the same settings object, not a copy, so anything it changes
            // directly is already in _settings.
            dlg.Settings = _settings;
            dlg.SetSettings();
            dlg.Owner = this;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Cancelling leaves Topmost unchanged; the other values are copied back from
            // dlg.Settings only on OK.
            if (dlg.ShowDialog() == true)
            {
                // Sets both the live window and the stored flag from the checkbox in one chained
                // assignment.
                Topmost = _settings.IsTopmost = dlg.chbAlwaysontop.IsChecked == true;
                _settings.BackgroundColor = dlg.Settings.BackgroundColor;
                _settings.ForegroundColor = dlg.Settings.ForegroundColor;
                _settings.IdentifierColor = dlg.Settings.IdentifierColor;
                _settings.FontSize = dlg.Settings.FontSize;
            }
        }

        // Handles a click on a FAQ hyperlink to auto‑fill & run that FAQ
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Uses the hyperlink's DataContext, so only links bound to a FAQHolder item trigger a
            // question.
            if (sender is Hyperlink hl && hl.DataContext is FAQHolder faq)
            {
                QuestionTextBox.Text = faq.Question;
                // Reuses the ask path so FAQ questions go through the same checks, request and
                // history as typed ones.
                AskButton_ClickAsync(sender, e);
            }
        }

        // Submit on Enter (or Ctrl+Enter for new line)
        private void QuestionTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends the question and Ctrl+Enter inserts a newline; other keys fall through
            // to the text box.
            if (e.Key == Key.Return)
            {
                // Check if Ctrl key is pressed
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Allow new line (default behavior in a multiline TextBox)
                    e.Handled = true; // Prevent the TextBox from handling the Enter key press
                                      // Insert a new line manually
                    int caretIndex = QuestionTextBox.CaretIndex;
                    // The newline is inserted at the caret and the caret moved past it; for
                    // example with the caret at 5 and a two-character newline the caret ends at 7.
                    QuestionTextBox.Text = QuestionTextBox.Text.Insert(caretIndex, Environment.NewLine);
                    QuestionTextBox.CaretIndex = caretIndex + Environment.NewLine.Length;
                }
                else
                {
                    // Marking Enter as handled stops the box from adding its own newline before
                    // the question is sent.
                    e.Handled = true; // Prevent the TextBox from handling the Enter key press
                    AskButton_ClickAsync(sender, e);
                }
            }
        }

        /// <summary>
        /// Shuts this application down when no platform process is running any more, so the assistant does not remain after the platform has exited.
        /// </summary>
        private static void KillIfNoPlatform()
        {
            // Lists every running process and stops at the first whose name contains "orplat" in
            // any letter case.
            var procs = Process.GetProcesses();
            var found = false;
            foreach (var proc in procs)
            {
                Console.WriteLine(proc.ProcessName);
                // A substring match, so any process whose name contains the text keeps the
                // assistant alive.
                if (proc.ProcessName.IndexOf("orplat", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found = true;
                    break;
                }
            }
            // Runs on the timer's thread, so shutdown is passed to the UI dispatcher; the check
            // repeats each minute until a match is missing.
            if (!found)
            {
                // Application shutdown closes the window, so OnClosing still saves settings and
                // disposes the timer.
                Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
            }
        }

        /// <summary>
        /// Swallows right-button presses in the tunnelling phase, so no child of the dock panel
        /// receives them or opens its context menu.
        /// </summary>
        private void DockPanel_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Clears the placeholder on focus; text that is not exactly the placeholder is left
        /// untouched.
        /// </summary>
        private void QuestionTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if(QuestionTextBox.Text == DefaultQuestion)
            {
                QuestionTextBox.Text = "";
            }
        }

        // Open URLs in default browser
        private void Hyperlink_RequestNavigate(
          object sender,
          System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute makes the shell open the address with the user's default handler
            // rather than trying to run it as a program.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Merges the in-memory history into one JSON file per day, named after the current date,
        /// in SaveFilePath.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {

            // Define file path
            string filePath = Path.Combine(SaveFilePath, $"AIChatHistory_{DateTime.Now:yyyy-MM-dd}.json");

            // Load existing history if file exists
            Dictionary<string, string> existingHistory = new Dictionary<string, string>();
            // An existing file is read first so repeated saves on one day add to it rather than
            // replace it.
            if (File.Exists(filePath))
            {
                string existingJson = File.ReadAllText(filePath);
                if (!string.IsNullOrWhiteSpace(existingJson))
                {
                    try
                    {
                        // A file holding JSON null yields null here, so a new empty dictionary is
                        // used instead.
                        existingHistory = JsonConvert.DeserializeObject<Dictionary<string, string>>(existingJson) ?? new Dictionary<string, string>();
                    }
                    catch (JsonException ex)
                    {
                        FileOperations.Log(LogLevel.Error, $"Error: {ex.Message}\r\nStack: {ex.StackTrace}");
                        // A corrupt file stops the save without overwriting it; _chatHistory and
                        // the save button stay as they are, so the save can be retried.
                        return;
                    }
                }
            }

            // Append new history
            foreach (var entry in _chatHistory)
            {
                // Entries already in the file win over in-memory ones with the same
                // timestamp-and-question key.
                if (!existingHistory.ContainsKey(entry.Key))
                {
                    existingHistory[entry.Key] = entry.Value;
                }
            }

            // Convert to JSON and save
            string json = JsonConvert.SerializeObject(existingHistory, Newtonsoft.Json.Formatting.Indented);
            // Creates the folder on first save; no error if it already exists.
            Directory.CreateDirectory(SaveFilePath);
            File.WriteAllText(filePath, json);

            // Clearing after a successful write keeps the same exchanges from being merged again,
            // and the button stays off until the next answer.
            _chatHistory.Clear();

            btnSave.IsEnabled = false;
        }

        /// <summary>
        /// Converts a text with URLs into a TextBlock containing Hyperlinks.
        /// </summary>
        private TextBlock CreateTextBlockWithHyperlinks(string text)
        {
            // Splits the text into plain runs and hyperlinks; input without a match becomes a
            // single run.
            TextBlock tb = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = _fontBrush
            };

            // Regex to match http:// or https:// URLs
            Regex urlRegex = new Regex(@"(https?://[^\s]+)|(www\.[^\s]+)", RegexOptions.IgnoreCase);
            // A match runs until the next whitespace, so punctuation right after a URL becomes
            // part of the link.
            MatchCollection matches = urlRegex.Matches(text);

            int lastIndex = 0;

            // Returns early so text without links is added as one run with no splitting.
            if (matches.Count == 0)
            {
                // No URLs, just add as normal text
                tb.Inlines.Add(new Run(text));
                return tb;
            }

            // Matches come in text order, and lastIndex marks the end of the previous match, so
            // every character is added exactly once.
            foreach (Match match in matches)
            {
                // Add text before the URL
                if (match.Index > lastIndex)
                {
                    // Adds the plain text between the previous match and this one; for a
                    // ten-character text with a match at index 4 of length 3, this adds characters
                    // 0 to 3.
                    string before = text.Substring(lastIndex, match.Index - lastIndex);
                    tb.Inlines.Add(new Run(before));
                }

                // Create hyperlink
                string url = match.Value;
                // Ensure URL has scheme
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                {
                    url = "https://" + url;
                }

                // new Uri throws on a match that is not a valid absolute URI, and the exception
                // propagates out of AddHighlightedMessage.
                Hyperlink hl = new Hyperlink(new Run(match.Value))
                {
                    NavigateUri = new Uri(url),
                    Foreground = new SolidColorBrush(Colors.LightBlue),
                    TextDecorations = System.Windows.TextDecorations.Underline
                };
                hl.RequestNavigate += Hyperlink_RequestNavigate;

                tb.Inlines.Add(hl);

                // In the ten-character example, lastIndex becomes 7, so the trailing text from
                // index 7 is added after the loop.
                lastIndex = match.Index + match.Length;
            }

            // Add remaining text after last match
            if (lastIndex < text.Length)
            {
                // Adds whatever follows the last link; nothing is added when the text ends with a
                // URL.
                string after = text.Substring(lastIndex);
                tb.Inlines.Add(new Run(after));
            }

            return tb;
        }


    }
}
