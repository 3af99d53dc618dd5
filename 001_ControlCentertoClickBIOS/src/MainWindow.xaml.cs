/*
 * Plays a full-screen transition animation chosen by the first command-line argument, then a
 * looping loading animation. The constructor reads the arguments into icmdType and sVersion and
 * closes the window if neither tool name matched. Otherwise it sizes the window to the working
 * area, scales and centres a 1024×768 frame by the registry DPI, and starts a DispatcherTimer.
 * Timer_Tick first steps Image_BG through numbered PNG frames every 30 ms; after the last one,
 * Image_Loding_Play_Set adds the loading background, animated strip and labels, slows the timer to
 * 100 ms, and Png_To_GIF then cycles the strip frames. The two frame counters shared by these
 * methods decide which phase each tick runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

using System.IO.Compression;

using Microsoft.Win32;


namespace ControlCenter_to_ClickBIOS
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Values stored in icmdType; -1 there means the first argument named neither tool.
        /// </summary>
        private const byte CONTROLCENTER = 1;
        private const byte CLICKBIOS = 2;

        /// <summary>
        /// Set once by ReadcmdString; it picks the image folders, the frame count and the overlay
        /// layout in every later step.
        /// </summary>
        private Int32 icmdType = -1;

        /// <summary>
        /// Text of the version label, built in ReadcmdString from the second argument or a built-in
        /// default.
        /// </summary>
        private string sVersion = null;

        /// <summary>
        /// Drives both animation phases: 30 ms ticks for the transition frames, then 100 ms ticks
        /// for the loading loop.
        /// </summary>
        private DispatcherTimer Timer = new DispatcherTimer();
        /// <summary>
        /// Number of the transition frame last loaded; PreLoad sets it to 1 and Image_BG counts it
        /// up to 16.
        /// </summary>
        private Int32 iImageGIFCount = -1;
        /// <summary>
        /// Stays -1 during the transition. Image_Loding_Play_Set sets it to 1, which switches
        /// Timer_Tick to the loading loop, and Png_To_GIF keeps it at 1 or above afterwards.
        /// </summary>
        private Int32 iImageGIFLoadCount = -1;

        /// <summary>
        /// Divisor for every size and offset given in 1024×768 frame pixels: 1 at 100% scaling, and
        /// 1.25 or 1.2 for the two special DPI values.
        /// </summary>
        private double dDisplaySize = 0.0;

        /// <summary>
        /// ImageGIF holds the full transition frame on Canvas_Image; ImageGIFLoad is the still
        /// loading background and ImageGIFLine the animated strip drawn over it on Canvas_GIF.
        /// </summary>
        private Image ImageGIF = new Image();
        private Image ImageGIFLoad = new Image();
        private Image ImageGIFLine = new Image();
        
        public MainWindow()
        {
            InitializeComponent();

            Init();
        }

        private void Init()
        {
            int iRead = 0;

            iRead = ReadcmdString();
            
            // -1 means the first argument named no known tool: the window closes and nothing is
            // loaded or started.
            if (iRead == -1)
            {
                this.Close();
                return;
            }

            // Setting Topmost and then clearing it brings the window in front of others once,
            // without keeping it above them.
            Topmost = true;
            Topmost = false;
            ShowInTaskbar = false;

            PreLoad();
        }

        private int ReadcmdString()
        {
            string sCmd = null;
            string sCmdVer = null;

            try
            {
                // GetCommandLineArgs puts the executable path at index 0, so index 1 is the tool
                // name. Array.GetValue throws IndexOutOfRangeException when that argument is
                // absent, and this is treated as no argument.
                sCmd = Environment.GetCommandLineArgs().GetValue(1).ToString();
            }
            catch (IndexOutOfRangeException)
            {
                sCmd = null;
            }

            try
            {
                sCmdVer = Environment.GetCommandLineArgs().GetValue(2).ToString();
            }
            catch (IndexOutOfRangeException)
            {
                sCmdVer = null;
            }

            if(sCmd != null)
            {
                // ToLower makes the match case-insensitive, so ControlCenter or CONTROLCENTER is
                // accepted too.
                if(sCmd.ToLower() == "controlcenter")
                {
                    icmdType = CONTROLCENTER;

                    // An empty or missing version falls back to the default. For example,
                    // controlcenter 1.2 gives v1.2, while the clickbios branch puts a space after
                    // the v and gives v 1.2.
                    if (sCmdVer != null && sCmdVer != "")
                    {
                        sVersion = "v" + sCmdVer;
                    }
                    else
                    {
                        sVersion = "v1.0.076";
                    }
                }
                else if (sCmd.ToLower() == "clickbios")
                {
                    icmdType = CLICKBIOS;

                    if (sCmdVer != null && sCmdVer != "")
                    {
                        sVersion = "v " + sCmdVer;
                    }
                    else
                    {
                        sVersion = "v 2.5.012";
                    }
                }
                else
                {
                    icmdType = -1;
                }
            }
            else
            {
                icmdType = -1;
            }

            return icmdType;
        }

        private void PreLoad()
        {
            double dLeft = 0;
            double dTop = 0;

            bool b125Or150 = false;

            // Only the primary screen width is used, to choose the 1.25 placement below; the
            // window itself follows the working area, which excludes the taskbar.
            System.Drawing.Rectangle oMoniterData = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            Int32 iScreenWidth = oMoniterData.Width;

            System.Drawing.Rectangle workingArea = System.Windows.Forms.SystemInformation.WorkingArea;
            Int32 iWorkLeft = workingArea.Left;
            Int32 iWorkRight = workingArea.Right;
            Int32 iWorkTop = workingArea.Top;
            Int32 iWorkBottom = workingArea.Bottom;

            ImageSource ImgSrc = null;

            Microsoft.Win32.RegistryKey keyValue;
            String sData = null;

            // The window covers the whole working area so the frame can be centred inside it.
            this.Height = iWorkBottom - iWorkTop;
            this.Width = iWorkRight - iWorkLeft;
            this.Top = iWorkTop;
            this.Left = iWorkLeft;


            // Frame 01 is shown right away, and Image_BG continues from 02.
            iImageGIFCount = 1;

            if (icmdType == CONTROLCENTER)
            {
                ImgSrc = new BitmapImage(new Uri(@"image\Reversal\CC_CBIOS\png\01.png", UriKind.Relative));
            }
            else if(icmdType == CLICKBIOS)
            {
                ImgSrc = new BitmapImage(new Uri(@"image\Reversal\CBIOS_CC\png\01.png", UriKind.Relative));
            }
            // Native frame size; it is resized below once the scale is known.
            ImageGIF.Width = 1024;
            ImageGIF.Height = 768;
            ImageGIF.Source = ImgSrc;
            this.Canvas_Image.Children.Add(ImageGIF);


            // LogPixels holds the system DPI. 96 gives a scale of 1.0; 120 gives 1.25 and 144
            // gives 1.2, both also setting b125Or150. Any other parsed value is divided by 100 as it
            // stands, e.g. 192 gives 1.92. A missing key or value gives 1.
            keyValue = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", false);
            if (keyValue != null)
            {
                if (!(keyValue.GetValue("LogPixels") == null))
                {
                    sData = keyValue.GetValue("LogPixels").ToString();
                    Double.TryParse(sData, out dDisplaySize);

                    if(dDisplaySize == 96)              //100%
                    {
                        dDisplaySize = 100;
                    }
                    else if (dDisplaySize == 120)       //125%
                    {
                        dDisplaySize = 125;
                        b125Or150 = true;
                    }
                    else if(dDisplaySize == 144)        //150%
                    {
                        dDisplaySize = 120;
                        b125Or150 = true;
                    }

                    dDisplaySize /= 100;

                }
                else
                {
                    dDisplaySize = 1;
                }
            }
            else
            {
                dDisplaySize = 1;
            }

            // Example at scale 1.25: the frame becomes 819.2 by 614.4.
            ImageGIF.Width = 1024 / dDisplaySize;
            ImageGIF.Height = 768 / dDisplaySize;
            
            // The centring offset is divided by the scale once more. At scale 1.25 in a 1920×1040
            // working area, (1920 − 819.2) / 2 / 1.25 = 440.32 and (1040 − 614.4) / 2 / 1.25 =
            // 170.24, which the shift below turns into 390.32 and 120.24. At scale 1 the result is
            // the plain centre, e.g. 448 and 136.
            dLeft = (this.Width - ImageGIF.Width) / 2 / dDisplaySize;
            dTop = (this.Height - ImageGIF.Height) / 2 / dDisplaySize;

            // With b125Or150 set, the 1.25 scale on screens at least 1024 pixels wide moves the
            // frame 50 up and 50 left. The 1.2 scale and narrower 1.25 screens pin it to the
            // top-left corner.
            if (b125Or150 == true)
            {
                if (dDisplaySize == 1.25)
                {
                    if (iScreenWidth > 1023)
                    {
                        dLeft = dLeft - 50;
                        dTop = dTop - 50;
                    }
                    else
                    {
                        dLeft = 0;
                        dTop = 0;
                    }
                }
                else
                {
                    dLeft = 0;
                    dTop = 0;
                }
            }

            Canvas.SetLeft(ImageGIF, dLeft);
            Canvas.SetTop(ImageGIF, dTop);

            ImageGIF.Opacity = 1;

            // 30 ms per transition frame. The Tick handler is attached only here, and only once.
            Timer.Interval = new TimeSpan(0, 0, 0, 0, 30);
            Timer.Tick += new EventHandler(Timer_Tick);
            Timer.Start();
        }

        /// <summary>
        /// The phase is chosen by iImageGIFLoadCount: a negative value means the transition is
        /// still running, and a positive value means the loading loop.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if(iImageGIFLoadCount < 0)
            {
                if (iImageGIFCount < 16)
                {
                    Image_BG();
                }
            }
            else
            {
                if (iImageGIFLoadCount > 0)
                {
                    Png_To_GIF();
                }
            }
        }

        private void Image_BG()
        {

            string sImagePath = "image\\Reversal\\";
            ImageSource ImgSrc = null;

            if(iImageGIFLoadCount < 0)
            {
                if (icmdType == CONTROLCENTER)
                {
                    sImagePath += "CC_CBIOS\\png\\";
                }
                else if (icmdType == CLICKBIOS)
                {
                    sImagePath += "CBIOS_CC\\png\\";
                }
            }

            // The counter advances before the path is built, so successive calls load 02.png up to
            // 16.png; numbers below 10 get a leading zero.
            iImageGIFCount++;
            if (iImageGIFCount < 10)
            {
                sImagePath += "0" + iImageGIFCount + ".png";
            }
            else
            {
                sImagePath += iImageGIFCount + ".png";
            }

            ImgSrc = new BitmapImage(new Uri(sImagePath, UriKind.Relative));


            // On reaching 16, the frame just built is not shown, so 15 stays the last transition
            // frame on screen. The timer restarts at 100 ms, and the loading overlay is set up,
            // which also moves Timer_Tick into the loading phase.
            if (iImageGIFCount > 15)
            {
                Timer.Stop();
                Timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                Timer.Start();

                Image_Loding_Play_Set();

            }
            else
            {
                ImageGIF.Source = ImgSrc;
                Console.WriteLine(sImagePath);
            }


        }
        /// <summary>
        /// Builds the loading screen on Canvas_GIF, using ImageGIF's canvas position as origin.
        /// Each offset and size given in frame pixels is divided by the scale, e.g. offset 241
        /// becomes 192.8 at 1.25. With the controlcenter argument it shows the Click_Bios
        /// background and strip; with clickbios it shows the ControlCenter ones plus a wait
        /// message. It is called once, from Image_BG, and adds the shared ImageGIFLoad and
        /// ImageGIFLine fields as children.
        /// </summary>
        private void Image_Loding_Play_Set()
        {
            double dLeft = 0;
            double dTop = 0;

            Label lblVersion, lblPleaseWait;
            ImageSource ImgSrc = null;

            // Starting the loading counter at 1 ends the transition phase from the next tick on.
            iImageGIFLoadCount = 1;

            dLeft = Canvas.GetLeft(ImageGIF);
            dTop = Canvas.GetTop(ImageGIF);

            if (icmdType == CONTROLCENTER)                  //C to C
            {
                ImgSrc = new BitmapImage(new Uri("image\\Click_Bios\\CBBG.bmp", UriKind.Relative));
                Canvas_GIF.Children.Add(ImageGIFLoad);
                ImageGIFLoad.Source = ImgSrc;
                ImageGIFLoad.Height = 290 / dDisplaySize;
                ImageGIFLoad.Width = 540 / dDisplaySize;
                Canvas.SetLeft(ImageGIFLoad, dLeft + 241 / dDisplaySize);
                Canvas.SetTop(ImageGIFLoad, dTop + 308 / dDisplaySize);

                ImgSrc = new BitmapImage(new Uri("image\\Click_Bios\\ClickBIOS_Png\\01.png", UriKind.Relative));
                ImageGIFLine.Source = ImgSrc;
                ImageGIFLine.Height = 160 / dDisplaySize;
                ImageGIFLine.Width = 540 / dDisplaySize;
                Canvas_GIF.Children.Add(ImageGIFLine);
                Canvas.SetLeft(ImageGIFLine, dLeft + 241 / dDisplaySize);
                Canvas.SetTop(ImageGIFLine, dTop + 438 / dDisplaySize);
                // Z-index 1 draws the strip above the background added before it.
                System.Windows.Controls.Panel.SetZIndex(ImageGIFLine, 1);


                lblVersion = new Label();

                lblVersion.Content = sVersion;
                lblVersion.FontSize = 10;
                lblVersion.FontFamily = new FontFamily("Arial");
                lblVersion.Foreground = System.Windows.Media.Brushes.White;
                // The version label keeps a fixed 55×30 size at every scale, unlike the scaled
                // positions around it.
                lblVersion.Height = 30;
                lblVersion.Width = 55;
                Canvas_GIF.Children.Add(lblVersion);
                Canvas.SetLeft(lblVersion, dLeft + 675 / dDisplaySize);
                Canvas.SetTop(lblVersion, dTop + 450 / dDisplaySize);
                System.Windows.Controls.Panel.SetZIndex(lblVersion, 1);
            }
            else if(icmdType == CLICKBIOS)                  //C to C
            {
                ImgSrc = new BitmapImage(new Uri("image\\ControlCenter\\ControlCenter_loading.bmp", UriKind.Relative));
                Canvas_GIF.Children.Add(ImageGIFLoad);
                ImageGIFLoad.Source = ImgSrc;
                ImageGIFLoad.Height = 240 / dDisplaySize;
                ImageGIFLoad.Width = 450 / dDisplaySize;
                Canvas.SetLeft(ImageGIFLoad, dLeft + 286 / dDisplaySize);
                Canvas.SetTop(ImageGIFLoad, dTop + 264 / dDisplaySize);
                // Z-index 0 keeps the background under the strip and both labels, which use 1.
                System.Windows.Controls.Panel.SetZIndex(ImageGIFLoad, 0);

                ImgSrc = new BitmapImage(new Uri("image\\ControlCenter\\ControlCenter_loading_png\\01.png", UriKind.Relative));
                ImageGIFLine.Source = ImgSrc;
                ImageGIFLine.Height = 80 / dDisplaySize;
                ImageGIFLine.Width = 170 / dDisplaySize;
                Canvas_GIF.Children.Add(ImageGIFLine);
                Canvas.SetLeft(ImageGIFLine, dLeft + 566 / dDisplaySize);
                Canvas.SetTop(ImageGIFLine, dTop + 424 / dDisplaySize);
                System.Windows.Controls.Panel.SetZIndex(ImageGIFLine, 1);

                lblPleaseWait = new Label();
                lblPleaseWait.Content = "Please Wait, Control Center Running";
                lblPleaseWait.FontSize = 10;
                lblPleaseWait.FontFamily = new FontFamily("Arial");
                lblPleaseWait.Foreground = System.Windows.Media.Brushes.White;
                lblPleaseWait.Height = 30 / dDisplaySize;
                lblPleaseWait.Width = 223 / dDisplaySize;
                Canvas_GIF.Children.Add(lblPleaseWait);
                Canvas.SetLeft(lblPleaseWait, dLeft + 335 / dDisplaySize);
                Canvas.SetTop(lblPleaseWait, dTop + 444 / dDisplaySize);
                System.Windows.Controls.Panel.SetZIndex(lblPleaseWait, 1);
                
                lblVersion = new Label();
                lblVersion.Content = sVersion;
                lblVersion.FontSize = 10;
                lblVersion.FontFamily = new FontFamily("Arial");
                lblVersion.Foreground = System.Windows.Media.Brushes.White;
                lblVersion.Height = 30;
                lblVersion.Width = 55;
                Canvas_GIF.Children.Add(lblVersion);
                Canvas.SetLeft(lblVersion, dLeft + 675 / dDisplaySize);
                Canvas.SetTop(lblVersion, dTop + 397 / dDisplaySize);
                System.Windows.Controls.Panel.SetZIndex(lblVersion, 1);
            }

        }

        private void GIF_Setting()
        {
            double dLeft = 0;
            double dTop = 0;
            ImageSource ImgSrc = null;
            Label lblVersion;

            dLeft = Canvas.GetLeft(ImageGIF);
            dTop = Canvas.GetTop(ImageGIF);

            ImgSrc = new BitmapImage(new Uri("image\\Click_Bios\\CBBG.bmp", UriKind.Relative));
            Canvas_GIF.Children.Add(ImageGIFLoad);
            ImageGIFLoad.Source = ImgSrc;
            ImageGIFLoad.Height = 290 / dDisplaySize;
            ImageGIFLoad.Width = 540 / dDisplaySize;
            Canvas.SetLeft(ImageGIFLoad, dLeft + 241 / dDisplaySize);
            Canvas.SetTop(ImageGIFLoad, dTop + 308 / dDisplaySize);
            System.Windows.Controls.Panel.SetZIndex(ImageGIFLoad, 0);


            dLeft = Canvas.GetLeft(ImageGIFLoad);
            dTop = Canvas.GetTop(ImageGIFLoad);

            ImgSrc = new BitmapImage(new Uri("image\\Click_Bios\\ClickBIOS_Png\\01.png", UriKind.Relative));
            ImageGIFLine.Source = ImgSrc;
            ImageGIFLine.Height = 160 / dDisplaySize;
            ImageGIFLine.Width = 540 / dDisplaySize;

            Canvas_GIF.Children.Add(ImageGIFLine);
            Canvas.SetLeft(ImageGIFLine, dLeft + 000 / dDisplaySize);
            Canvas.SetTop(ImageGIFLine, dTop + 130 / dDisplaySize);
            System.Windows.Controls.Panel.SetZIndex(ImageGIFLine, 1);

            lblVersion = new Label();
            lblVersion.Content = sVersion;
            lblVersion.FontSize = 10;
            lblVersion.FontFamily = new FontFamily("Arial");
            lblVersion.Foreground = System.Windows.Media.Brushes.White;
            lblVersion.Height = 30;
            lblVersion.Width = 55;
            Canvas_GIF.Children.Add(lblVersion);
            Canvas.SetLeft(lblVersion, dLeft + 431 / dDisplaySize);
            Canvas.SetTop(lblVersion, dTop + 111 / dDisplaySize);
            System.Windows.Controls.Panel.SetZIndex(lblVersion, 1);

        }
        
        /// <summary>
        /// Builds the path from the current counter and then advances it. The wrap limit is 24 for
        /// clickbios and 17 for controlcenter. When the incremented counter passes the limit (e.g.
        /// 17.png built, counter now 18), the counter resets to 1 and that frame is not shown. So
        /// the loop shows 01 to 16 or 01 to 23 and repeats on every tick while the timer runs.
        /// </summary>
        private void Png_To_GIF()
        {
            string sImagePath = "image\\";
            ImageSource ImgSrc = null;

            // Strip frames come from the same folder family as the background chosen in
            // Image_Loding_Play_Set, so the two layers match.
            if (icmdType == CONTROLCENTER)                  //C TO C
            {
                sImagePath += "Click_Bios\\ClickBIOS_Png\\";
            }
            else if (icmdType == CLICKBIOS)                  //C TO C
            {
                sImagePath += "ControlCenter\\ControlCenter_loading_png\\";
            }

            if (iImageGIFLoadCount < 10)
            {
                sImagePath += "0" + iImageGIFLoadCount + ".png";
            }
            else
            {
                sImagePath += iImageGIFLoadCount + ".png";
            }

            iImageGIFLoadCount++;
            
            ImgSrc = new BitmapImage(new Uri(sImagePath, UriKind.Relative));

            if ((iImageGIFLoadCount > 24 && icmdType == CLICKBIOS) || (iImageGIFLoadCount > 17 && icmdType == CONTROLCENTER))
            {
                iImageGIFLoadCount = 1;
            }
            else
            {
                ImageGIFLine.Source = ImgSrc;
            }
        }
    }
}
