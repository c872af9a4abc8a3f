/*
 * Shows an image whose location is given as a string, swapping a placeholder for the decoded
 * picture once it has loaded. Setting Source runs OnSourceChanged, which shows the placeholder,
 * reads the bytes from a local file or awaits them over HTTP, decodes them into a BitmapImage and
 * then hides the placeholder and reveals imageHolder. Any failure along the way is swallowed, so
 * the placeholder simply stays visible.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WebInstaller.Controls
{
    /// <summary>
    /// Interaction logic for AsyncImage.xaml
    /// </summary>
    public partial class AsyncImage : UserControl
    {
        /// <summary>
        /// Registered with an empty default, so a control with no Source loads nothing; every later
        /// change of value runs OnSourceChanged.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(string), typeof(AsyncImage),
                new PropertyMetadata(string.Empty, OnSourceChanged));

        public AsyncImage()
        {
            InitializeComponent();
        }

        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        private static async void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (d is AsyncImage instance)
                {
                    // A null or empty Source is ignored, so the previous image and visibility stay
                    // as they were.
                    if (!string.IsNullOrEmpty(instance.Source))
                    {
                        instance.placeholder.Visibility = Visibility.Visible;
                        instance.imageHolder.Visibility = Visibility.Hidden;

                        var img = new BitmapImage();
                        // OnLoad makes the bitmap decode fully during EndInit, which is what
                        // allows the stream to be disposed right after it.
                        img.CacheOption = BitmapCacheOption.OnLoad;

                        img.BeginInit();

                        // A relative or malformed string throws here; the catch below then leaves
                        // the placeholder showing.
                        var uri = new Uri(instance.Source);

                        // file URIs and absolute local paths are read from disk; any other scheme
                        // goes through HttpClient.
                        if (uri.IsFile)
                        {
                            img.StreamSource = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read);
                        }
                        else
                        {
                            img.StreamSource = await GetHTTPClient().GetStreamAsync(instance.Source);
                        }

                        img.EndInit();
                        // Decoded already, so the stream is no longer needed.
                        img.StreamSource.Dispose();
                        instance.imageHolder.Source = img;
                        instance.placeholder.Visibility = Visibility.Hidden;
                        instance.imageHolder.Visibility = Visibility.Visible;
                    }
                }
            }
            catch
            {
                // Ignore silently, failure in loading image should not cause any disturbance
            }
        }

        private static HttpClient GetHTTPClient()
        {
            var webCredentials = new NetworkCredential();
            HttpClient httpClient = new HttpClient(new HttpClientHandler
            {
                Credentials = webCredentials,
                PreAuthenticate = true,
                UseProxy = true
            });
            // This is a process-wide setting, and it is reapplied on every call.
            ServicePointManager.DefaultConnectionLimit = 1000;
            return httpClient;
        }
    }
}
