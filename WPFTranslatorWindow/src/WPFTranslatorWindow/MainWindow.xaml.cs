/*
 * Hosts a movable overlay with three text panels (baidu, youdao, tencent) that is driven by
 * messages from the pipe client. On load it connects to the pipe. If that fails, the process exits
 * with code 0; otherwise it subscribes OnUpdateTextEventHandler and starts the read loop. Each
 * message's index picks which panel's text to replace, or whether to hide the window, show it or
 * end the program. The other handlers let the user drag the window, hide it, toggle each panel,
 * and change the font size and colour of all panels together.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace WPFTranslatorWindow
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created with the window but not connected until Window_Loaded.
        /// </summary>
        NamePipe.NamePipeClient client = new NamePipe.NamePipeClient();
        public static Mutex windowMutex;
        
        public MainWindow(){
            InitializeComponent();
        }

        /// <summary>
        /// Moves the window with the mouse while the left button stays down; DragMove must be
        /// called from a left-button-down handler like this one.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e){
            DragMove();
        }
        /// <summary>
        /// Runs on the client's thread-pool thread, so each UI change is marshalled with
        /// Dispatcher.Invoke. Invoke blocks until the delegate runs, so args, which the client
        /// reuses for every line, is read before the next line overwrites it. Indexes 1 to 3 set
        /// panel text, 4 hides and 5 shows TranslateWindow, and 6 exits with code 1. Any other
        /// index is ignored.
        /// </summary>
        private void OnUpdateTextEventHandler(object sender, NamePipe.TextArgs args) {
            switch (args.index) {
                case 1:
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate {
                        baiduTranslateBlock.Text = args.translateText;
                    }));
                    break;
                case 2:
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate {
                        youdaoTranslateBlock.Text = args.translateText;
                    }));
                    break;
                case 3:
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate {
                        tencentTranslateBlock.Text = args.translateText;
                    }));
                    break;
                case 4:
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate {
                        TranslateWindow.Visibility = Visibility.Hidden;
                    }));
                    break;
                case 5:
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate {
                        TranslateWindow.Visibility = Visibility.Visible;
                    }));
                    break;
                case 6:
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate {
                        Environment.Exit(1);
                    }));
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// The handler is attached before startClient, so no line read by the loop finds the event
        /// without a subscriber and gets dropped.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e){
            client.NamePipeClientConnect();
            if (client.connected) {
                client.textEventHandle += OnUpdateTextEventHandler;
                client.startClient();
            } else {
                // Without a connection the window would never receive text, so the process ends
                // with exit code 0.
                Environment.Exit(0);
            }
        }

        private void Window_Closed(object sender, EventArgs e){
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e){
        }

        /// <summary>
        /// Swaps the close button image for the hover version; MouseLeave restores the normal one.
        /// </summary>
        private void closeBtn_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            closeBtn.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("buttons\\Nclose3over.png", UriKind.Relative));
        }

        private void closeBtn_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            closeBtn.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("buttons\\Nclose3normal.png", UriKind.Relative));
        }

        /// <summary>
        /// Only hides TranslateWindow: the process keeps running, and a message with index 5 makes
        /// the window visible again.
        /// </summary>
        private void closeBtn_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TranslateWindow.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Sets the header, label and text controls of every panel to 15; the Large and Max
        /// handlers do the same with 20 and 23.
        /// </summary>
        private void FontSizeNormal_Click(object sender, RoutedEventArgs e)
        {
            baidu.FontSize = 15.0;
            baiduTranslate.FontSize = 15.0;
            baiduTranslateBlock.FontSize = 15.0;

            youdao.FontSize = 15.0;
            youdaoTranslate.FontSize = 15.0;
            youdaoTranslateBlock.FontSize = 15.0;

            tencent.FontSize = 15.0;
            tencentTranslate.FontSize = 15.0;
            tencentTranslateBlock.FontSize = 15.0;
        }

        private void FontSizeLarge_Click(object sender, RoutedEventArgs e)
        {
            baidu.FontSize = 20.0;
            baiduTranslate.FontSize = 20.0;
            baiduTranslateBlock.FontSize = 20.0;

            youdao.FontSize = 20.0;
            youdaoTranslate.FontSize = 20.0;
            youdaoTranslateBlock.FontSize = 20.0;

            tencent.FontSize = 20.0;
            tencentTranslate.FontSize = 20.0;
            tencentTranslateBlock.FontSize = 20.0;
        }

        private void FontSizeMax_Click(object sender, RoutedEventArgs e)
        {
            baidu.FontSize = 23.0;
            baiduTranslate.FontSize = 23.0;
            baiduTranslateBlock.FontSize = 23.0;

            youdao.FontSize = 23.0;
            youdaoTranslate.FontSize = 23.0;
            youdaoTranslateBlock.FontSize = 23.0;

            tencent.FontSize = 23.0;
            tencentTranslate.FontSize = 23.0;
            tencentTranslateBlock.FontSize = 23.0;
        }

        /// <summary>
        /// The black background, border, button bar and close button appear only while the pointer
        /// is over TranslateWindow, and MouseLeave reverses each change.
        /// </summary>
        private void TranslateWindow_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TranslateWindow.Background = Brushes.Black;
            TranslateBorder.Visibility = Visibility.Visible;
            btnBorder.Visibility = Visibility.Visible;
            closeBtn.Visibility = Visibility.Visible;

        }

        private void TranslateWindow_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TranslateWindow.Background = Brushes.Transparent;
            TranslateBorder.Visibility = Visibility.Hidden;
            btnBorder.Visibility = Visibility.Hidden;
            closeBtn.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Gives each of the twelve controls its own new SolidColorBrush of the chosen colour.
        /// </summary>
        private void ChangeTextColor(Color color)
        {
            baidu.Foreground = new SolidColorBrush(color);
            baiduTag.Foreground = new SolidColorBrush(color);
            baiduTranslate.Foreground = new SolidColorBrush(color);
            baiduTranslateBlock.Foreground = new SolidColorBrush(color);

            youdao.Foreground = new SolidColorBrush(color);
            youdaoTag.Foreground = new SolidColorBrush(color);
            youdaoTranslate.Foreground = new SolidColorBrush(color);
            youdaoTranslateBlock.Foreground = new SolidColorBrush(color);

            tencent.Foreground = new SolidColorBrush(color);
            tencentTag.Foreground = new SolidColorBrush(color);
            tencentTranslate.Foreground = new SolidColorBrush(color);
            tencentTranslateBlock.Foreground = new SolidColorBrush(color);
        }
        /// <summary>
        /// Sets all four controls of one panel to the same value, so reading any one of them tells
        /// the state of the whole panel.
        /// </summary>
        private void ShowBaiDuTranslate(Visibility show) {
            baidu.Visibility = show;
            baiduTag.Visibility = show;
            baiduTranslate.Visibility = show;
            baiduTranslateBlock.Visibility = show;
        }        

        private void ShowYouDaoTranslate(Visibility show) {
            youdao.Visibility = show;
            youdaoTag.Visibility = show;
            youdaoTranslate.Visibility = show;
            youdaoTranslateBlock.Visibility = show;
        }

        private void ShowTenCentTranslate(Visibility show) {
            tencent.Visibility = show;
            tencentTag.Visibility = show;
            tencentTranslate.Visibility = show;
            tencentTranslateBlock.Visibility = show;
        }

        private void FontColorPink_Click(object sender, RoutedEventArgs e)
        {
            ChangeTextColor(Colors.HotPink);
        }

        private void FontColorBlue_Click(object sender, RoutedEventArgs e){
            ChangeTextColor(Colors.Blue);
        }

        private void FontColorYellow_Click(object sender, RoutedEventArgs e){
            ChangeTextColor(Colors.Yellow);
        }

        /// <summary>
        /// Toggles by reading baidu alone, which works because ShowBaiDuTranslate keeps all four
        /// controls in step. Collapsed, unlike Hidden, also frees the panel's layout space.
        /// </summary>
        private void ShowBaidu_Click(object sender, RoutedEventArgs e){
            Visibility show = baidu.Visibility == Visibility.Visible? Visibility.Collapsed: Visibility.Visible;
            ShowBaiDuTranslate(show);
        }

        /// <summary>
        /// Same toggle as ShowBaidu_Click, applied to the youdao panel.
        /// </summary>
        private void ShowYouDao_Click(object sender, RoutedEventArgs e){
            Visibility show = youdao.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            ShowYouDaoTranslate(show);
        }

        /// <summary>
        /// Same toggle as ShowBaidu_Click, applied to the tencent panel.
        /// </summary>
        private void ShowTenCent_Click(object sender, RoutedEventArgs e){
            Visibility show = tencent.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            ShowTenCentTranslate(show);
        }
    }
}
