/*
 * Binds a WPF view to the camera Model, exposing its state as display properties and ICommand
 * objects. Model events reach the UI thread through Dispatcher.Invoke, which holds the raising
 * thread until the handler returns. BufferAvailable copies each display buffer into one of two
 * Bgr32 bitmaps, picked by the Model's Binned flag, refreshes the bound properties and can write
 * PNG and JPG snapshots. Commands are created lazily as CommandHandler wrappers around the On*
 * methods, which forward to the Model. Property setters forward to the Model and raise
 * PropertyChanged for the properties that depend on the change.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;

namespace fps1000
    {
    public class Fps1000ViewModel : INotifyPropertyChanged
        {
        public delegate void Fps1000ViewEvent(int frame);
        public event Fps1000ViewEvent CurrentFrameChanged;
        public bool SavePNG { get; set; }
        public bool SaveJPG { get; set; }

        // camera commands
        private const byte COMMAND_STOP = 100;
        private const byte COMMAND_PLAY = 101;
        private const byte COMMAND_MOVE_TO = 110;
        /// <summary>
        /// Sent by the ISO setter and by OnIso, each time with the new ISO number, such as 300, as
        /// the argument.
        /// </summary>
        private const byte COMMAND_SET_ISO = 255;

        private Model _model;
        private Dispatcher _dispatcher;
        private Stopwatch _sw;
        /// <summary>
        /// Set for the duration of BufferAvailable; a call that arrives while it is set skips its
        /// buffer instead of drawing over a copy in progress.
        /// </summary>
        private bool _doingUpdate = false;
        private bool _saveDNG = false;
        private int _iso = 100;
        /// <summary>
        /// Folder from the last accepted save dialog; it stays null until then, so the first dialog
        /// opens at its default.
        /// </summary>
        private string _savePath = null;
        private int _frameRate = 1000;
        /// <summary>
        /// Binned frames use the 640 x 360 bitmap and full frames the 1280 x 720 one; Bgr32 takes 4
        /// bytes per pixel.
        /// </summary>
        private WriteableBitmap _viewBitmap640;
        private WriteableBitmap _viewBitmap1280;
        private ICommand _playCommand;
        /// <summary>
        /// Each flag is handed to its CommandHandler when the command is first created, and
        /// CanExecute returns that value from then on.
        /// </summary>
        private bool _canExecutePlay = true;
        private ICommand _saveCommand;
        private bool _canExecuteSave = true;
        private ICommand _stopCommand;
        private bool _canExecuteStop = true;
        private ICommand _cutInCommand;
        private bool _canExecuteCutIn = true;
        private ICommand _recordCommand;
        private bool _canExecuteRecord = true;
        private ICommand _eraseCommand;
        private bool _canExecuteErase = true;
        private ICommand _cutOutCommand;
        private bool _canExecuteCutOut = true;
        private ICommand _focusCommand;
        private bool _canExecuteFocus = true;
        private ICommand _isoCommand;
        private bool _canExecuteIso = true;
        private ICommand _setResolutionCommand;
        private bool _canExecuteSetResolution = true;
        private ICommand _toggleColourModeCommand;
        private bool _canExecuteToggleColourMode = true;

        public Fps1000ViewModel(Dispatcher dispatcher)
            {

            _dispatcher = dispatcher;
            _sw = new Stopwatch();

            _viewBitmap1280 = new WriteableBitmap(1280, 720, 96, 96, PixelFormats.Bgr32, null);
            _viewBitmap640 = new WriteableBitmap(640, 360, 96, 96, PixelFormats.Bgr32, null);

            _model = new Model();

            // Invoke runs the handler on the UI thread and blocks the raising thread until it
            // completes, so displayBuffer has been copied before the Model's call returns.
            _model.BufferAvailable += (displayBuffer, frame, startLine, height, format, name) =>
                {
                _dispatcher.Invoke(() =>
                    {
                    BufferAvailable(displayBuffer, frame, startLine, height, format, name);
                    });
                };

            // State changes are marshalled to the UI thread as well, because the PropertyChanged
            // handlers update bound controls.
            _model.ModelChanged += (s, e) =>
                {
                _dispatcher.Invoke(() =>
                    {
                    OnModelChanged();
                    });
                };
            // Set through the property so the Model receives the DNG choice too; SavePNG and
            // SaveJPG are not passed to the Model and are checked in BufferAvailable.
            SaveDNG = true;
            SavePNG = false;
            SaveJPG = true;
            }

        public WriteableBitmap ViewBitmap
            {
            get
                {
                // Chosen on every access, so after Binned changes a fresh read returns the other
                // bitmap; the HorizontalResolution setter raises the ViewBitmap notification that
                // prompts that read.
                return _model.Binned ? _viewBitmap640 : _viewBitmap1280;
                }
            }

        public void Close()
            {
            _model.Close();
            }

        public bool SaveDNG
            {
            get
                {
                return _saveDNG;
                }
            set
                {
                _saveDNG = value;
                // Forwarded at once, so Model.SaveDNG always matches this property.
                _model.SaveDNG = value;
                }
            }

        private void OnModelChanged()
            {
            // Makes bindings re-read the model-backed properties; it runs both on ModelChanged and
            // after each drawn buffer.
            NotifyPropertyChanged("Mode");
            NotifyPropertyChanged("CutIn");
            NotifyPropertyChanged("CutOut");
            NotifyPropertyChanged("CurrentFrame");
            NotifyPropertyChanged("EnableChanges");
            NotifyPropertyChanged("MaxFrames");
            }
        private void BufferAvailable(byte[] displayBuffer, int frame, int startLine, int height, SaveFormat format, string fileName)
            {
            if (!_doingUpdate)
                {
                _doingUpdate = true;

                // The copy size matches the active bitmap, and BackBufferStride is the source
                // stride, so displayBuffer must hold stride times rows: 1280 * 4 = 5120 bytes per
                // row gives 3,686,400 bytes for 720 rows, or 921,600 when binned.
                Int32Rect icopyRect = new Int32Rect(0, 0, _model.Binned ? 640 : 1280, _model.Binned ? 360 : 720);
                ViewBitmap.Lock();
                ViewBitmap.WritePixels(icopyRect, displayBuffer, ViewBitmap.BackBufferStride, 0);
                ViewBitmap.Unlock();

                OnModelChanged();

                // save preview if required
                if (!String.IsNullOrEmpty(fileName))
                    {
                    // Snapshots are encoded from the bitmap just updated and named by appending an
                    // upper-case extension, and FileMode.Create overwrites an existing file. An
                    // exception from either encoder is caught below, so a PNG failure also skips
                    // the JPG while the display still updates.
                    try
                        {
                        if (SavePNG)
                            {
                            using (var fileStream = new FileStream(fileName + ".PNG", FileMode.Create))
                                {
                                PngBitmapEncoder encoder = new PngBitmapEncoder();
                                encoder.Frames.Add(BitmapFrame.Create(ViewBitmap));
                                encoder.Save(fileStream);
                                }
                            }
                        if (SaveJPG)
                            {
                            using (var fileStream = new FileStream(fileName + ".JPG", FileMode.Create))
                                {
                                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                                encoder.Frames.Add(BitmapFrame.Create(ViewBitmap));
                                encoder.Save(fileStream);
                                }
                            }
                        }
                    catch (Exception)
                        {
                        }
                    }

                // Cleared once saving has returned or failed, so the next buffer is drawn.
                _doingUpdate = false;
                }
            }

        public int MaxFrames
            {
            get { return _model.MaxFrames; }
            }

        public int CurrentFrame
            {
            get
                {
                return _model.CurrentFrame;
                }
            set
                {
                // After the Model's frame moves, announces the frame, cut points and colour mode
                // so bound controls refresh.
                _model.SetCurrentFrame(value);
                NotifyPropertyChanged("CurrentFrame");
                NotifyPropertyChanged("CutIn");
                NotifyPropertyChanged("CutOut");
                NotifyPropertyChanged("ColourMode");
                }
            }

        public string[] SaveFormats
            {
            get
                {
                // Member names of the SaveFormat enum, in declaration order.
                return Enum.GetNames(typeof(SaveFormat));
                }
            }


        public string ColourMode
            {
            get
                {
                return _model.Monochrome ? "Monochrome" : "Colour";
                }
            }


        public string Mode
            {
            get
                {
                return _model.Mode.ToString() + "    ";
                }
            }

        public string[] ISOs
            {
            get
                {
                return new string[] { "100", "300", "600", "1200" };
                }
            }

        public string ISO
            {
            get
                {
                return _iso.ToString();
                }
            set
                {
                // Int32.Parse throws FormatException on text that is not a number; every choice
                // offered in ISOs parses. The new value is sent to the Model at once.
                _iso = Int32.Parse(value);
                _model.SendCommand(COMMAND_SET_ISO, _iso);
                NotifyPropertyChanged("ISO");
                }
            }

        public int CutIn
            {
            get
                {
                return _model.CutIn;
                }
            set
                {
                // Forwards to the Model without raising PropertyChanged here; the CurrentFrame
                // setter and OnModelChanged are what announce CutIn.
                _model.OnCutIn(value);
                }
            }

        public int CutOut
            {
            get
                {
                return _model.CutOut;
                }
            set
                {
                _model.OnCutOut(value);
                }
            }


        public string IsoString
            {
            get
                {
                return $"ISO {_iso}";
                }
            }

        public int Iso
            {
            get
                {
                return _iso;
                }
            set
                {
                // Updates the field and announces IsoString only; unlike the ISO setter it sends
                // nothing, which is why OnIso sends the command itself.
                _iso = value;
                NotifyPropertyChanged("IsoString");
                }
            }

        public string FrameRate
            {
            get
                {
                // The 0,0 format adds group separators under the current culture, so 1000 shows as
                // "1,000 fps" followed by padding spaces.
                return $"{_model.FrameRate:0,0} fps    ";
                }
            set
                {
                // Ignores value; assigning only makes bindings re-read FrameRate from the Model.
                NotifyPropertyChanged("FrameRate");
                }
            }

        public string[] HorizontalResolutions
            {
            get
                {
                return new string[] { "1280", "640" };
                }
            }

        public string HorizontalResolution
            {
            get
                {
                return _model.Width.ToString();
                }
            set
                {
                // The vertical list depends on Width, so it and its selection are re-announced,
                // and ViewBitmap, Resolution and FrameRate are re-read after the width change.
                _model.Width = Int32.Parse(value);
                NotifyPropertyChanged("VerticalResolution");
                NotifyPropertyChanged("VerticalResolutions");
                NotifyPropertyChanged("ViewBitmap");
                NotifyPropertyChanged("Resolution");
                NotifyPropertyChanged("FrameRate");
                }
            }

        public string VerticalResolution
            {
            get
                {
                return _model.Height.ToString();
                }
            set
                {
                _model.Height = Int32.Parse(value);
                NotifyPropertyChanged("Resolution");
                NotifyPropertyChanged("FrameRate");
                }
            }

        public string[] VerticalResolutions
            {
            get
                {
                // Full width offers heights up to 720; any other width gets the list that tops out
                // at 360, matching the 640 x 360 bitmap.
                if (_model.Width == 1280)
                    {
                    return new string[] { "720", "480", "360", "240", "180", "120", "60" };
                    }
                else
                    {
                    return new string[] { "360", "180", "120", "60" };
                    }
                }
            }

        public bool EnableChanges
            {
            get
                {
                // True only in LiveView, so anything bound to it is enabled in that mode alone.
                return _model.Mode == fps1000.Mode.LiveView;
                }
            }

        public int XRes
            {
            get
                {
                return _model.Width;
                }
            set
                {
                _model.Width = value;
                NotifyPropertyChanged("Resolution");
                }
            }
        public int YRes
            {
            get
                {
                return _model.Height;
                }
            set
                {
                _model.Height = value;
                NotifyPropertyChanged("Resolution");
                }
            }


        public string Resolution
            {
            get
                {
                // Formats as width x height, for example "1280 x 720".
                return String.Format("{0} x {1}", XRes, YRes);
                }
            set
                {
                NotifyPropertyChanged("Resolution");
                }
            }


        public string IsConnected
            {
            get
                {
                return "Connected";
                }
            set
                {
                }
            }


        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string property)
            {
            // With no subscribers, the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
            }

        public ICommand PlayCommand
            {
            get
                {
                // Created on first read and reused afterwards, so all bindings share one instance;
                // the other command getters follow the same pattern.
                if (_playCommand == null)
                    {
                    _playCommand = new CommandHandler(() => OnPlay(), _canExecutePlay);
                    }
                return _playCommand;
                }
            }

        public void OnPlay()
            {
            // Streaming is switched on before the play request reaches the Model; OnSave and
            // OnStop also enable it first.
            _model.EnableStreaming(true);
            _model.OnPlay();
            }

        public ICommand SaveCommand
            {
            get
                {
                if (_saveCommand == null)
                    {
                    _saveCommand = new CommandHandler(() => OnSave(), _canExecuteSave);
                    }
                return _saveCommand;
                }
            }

        public void OnSave()
            {
            _model.EnableStreaming(true);
            // Opens at the last accepted folder. Only OK stores the choice and starts the save,
            // while streaming has already been enabled whatever the result.
            using (var fbd = new FolderBrowserDialog())
                {
                fbd.SelectedPath = _savePath;
                DialogResult result = fbd.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                    {
                    _savePath = fbd.SelectedPath;
                    _model.OnSave(_savePath);
                    }
                }
            }


        public ICommand StopCommand
            {
            get
                {
                if (_stopCommand == null)
                    {
                    _stopCommand = new CommandHandler(() => OnStop(), _canExecuteStop);
                    }
                return _stopCommand;
                }
            }

        public void OnStop()
            {
            _model.EnableStreaming(true);
            _model.OnStop();
            }
        public ICommand CutInCommand
            {
            get
                {
                if (_cutInCommand == null)
                    {
                    _cutInCommand = new CommandHandler(() => OnCutIn(), _canExecuteCutIn);
                    }
                return _cutInCommand;
                }
            }

        public void OnCutIn()
            {
            // The CutIn setter already calls _model.OnCutIn with this frame, so the Model receives
            // the same cut-in twice; OnCutOut does the same for the cut-out.
            CutIn = _model.CurrentFrame;
            _model.OnCutIn(_model.CurrentFrame);
            }

        public ICommand RecordCommand
            {
            get
                {
                if (_recordCommand == null)
                    {
                    _recordCommand = new CommandHandler(() => OnRecord(), _canExecuteRecord);
                    }
                return _recordCommand;
                }
            }

        public void OnRecord()
            {
            _model.OnRecord();
            }

        public ICommand EraseCommand
            {
            get
                {
                if (_eraseCommand == null)
                    {
                    _eraseCommand = new CommandHandler(() => OnErase(), _canExecuteErase);
                    }
                return _eraseCommand;
                }
            }
        public void OnErase()
            {
            // Yes erases the memory; No and Cancel leave it untouched.
            var r = System.Windows.MessageBox.Show("Are you sure you want to erase the entire memory?", "Erase", MessageBoxButton.YesNoCancel);
            if (r == MessageBoxResult.Yes)
                {
                _model.OnErase();
                // Blocks the calling thread for five seconds; when called from the UI, this also
                // holds back model callbacks waiting in Dispatcher.Invoke.
                Thread.Sleep(5000);
                }
            }

        public ICommand CutOutCommand
            {
            get
                {
                if (_cutOutCommand == null)
                    {
                    _cutOutCommand = new CommandHandler(() => OnCutOut(), _canExecuteCutOut);
                    }
                return _cutOutCommand;
                }
            }

        public void OnCutOut()
            {
            CutOut = _model.CurrentFrame;
            _model.OnCutOut(_model.CurrentFrame);
            }

        public ICommand FocusCommand
            {
            get
                {
                if (_focusCommand == null)
                    {
                    _focusCommand = new CommandHandler(() => OnFocus(), _canExecuteFocus);
                    }
                return _focusCommand;
                }
            }

        public void OnFocus()
            {
            _model.OnFocusToggle();
            }

        public ICommand IsoCommand
            {
            get
                {
                if (_isoCommand == null)
                    {
                    _isoCommand = new CommandHandler(() => OnIso(), _canExecuteIso);
                    }
                return _isoCommand;
                }
            }

        public void OnIso()
            {
            // Steps 100 to 300 to 600 to 1200, and any other value, including 1200, goes back to
            // 100; for example, 600 becomes 1200. Setting through Iso refreshes IsoString, and the
            // new value is then sent to the Model.
            switch (_iso)
                {
                case 100: Iso = 300; break;
                case 300: Iso = 600; break;
                case 600: Iso = 1200; break;
                default: Iso = 100; break;
                };
            _model.SendCommand(COMMAND_SET_ISO, _iso);
            }

        public ICommand SetResolutionCommand
            {
            get
                {
                if (_setResolutionCommand == null)
                    {
                    _setResolutionCommand = new CommandHandler(() => OnSetResolution(), _canExecuteSetResolution);
                    }
                return _setResolutionCommand;
                }
            }

        public void OnSetResolution()
            {
            }

        public ICommand ToggleColourModeCommand
        {
            get
            {
                if (_toggleColourModeCommand == null)
                {
                    _toggleColourModeCommand = new CommandHandler(() => OnToggleColourMode(), _canExecuteToggleColourMode);
                }
                return _toggleColourModeCommand;
            }
        }

        public void OnToggleColourMode()
        {
            // Flips the Model's flag and announces ColourMode, whose text is derived from that
            // flag.
            _model.Monochrome = !_model.Monochrome;
            NotifyPropertyChanged("ColourMode");
        }
    }
    }
