/*
 * Lets the user pick or drop files, sorts them into either one video or a list of images, shows
 * them in the preview, and starts `_worker` output when the driver is present. The list of images
 * advances as a timed slideshow. Annotation handlers draw strokes or place text boxes on
 * `AnnotationCanvas` and push each item onto `_annotationUndo`. After every change they call
 * `RequestAnnotationOverlayCapture`, which sends a fresh capture of the overlay to `_worker`.
 * Localization maps any known string, in any language, back to its Chinese key and then forward to
 * `_language`, walking the visual tree to relabel controls. Keyboard shortcuts reuse the click
 * handlers.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using TelsaTix.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.UI;
using Windows.UI.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Media.Core;
using System.Collections.Generic;
using WinRT.Interop;

namespace TelsaTix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// True when at least one video decoder (MFT_CATEGORY_VIDEO_DECODER) is registered: Windows
    /// lists the transforms of each category as subkeys of its `Categories` key. `LoadMediaFiles`
    /// refuses a video when this returns false.
    /// </summary>
    private static bool HasVideoDecoder()
    {
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Classes\MediaFoundation\Transforms\Categories\{d6c02d4b-6833-45b4-971a-05a4b04bab91}");
        // If the category key cannot be opened, the result is false, so video import is blocked
        // rather than failing.
        if (root is null) return false;
        return root.SubKeyCount > 0;
    }

    /// <summary>
    /// Both branches pass their Chinese text through `Localize`, so the label follows `_language`;
    /// `_worker.EnsureStandby` runs only when the driver reports installed, and runs again on every
    /// refresh.
    /// </summary>
    private void RefreshDriverStatus()
    {
        if (DriverManager.IsInstalled())
        {
            _worker.EnsureStandby();
            DriverStatus.Text = Localize("已安装 · 摄像头设备「Unity Video Capture」");
            DriverStatus.Foreground = new SolidColorBrush(Color.FromArgb(255, 34, 139, 84));
        }
        else
        {
            DriverStatus.Text = Localize("未安装 · 安装后系统将出现虚拟摄像头");
            DriverStatus.Foreground = new SolidColorBrush(Color.FromArgb(255, 196, 89, 17));
        }
    }

    /// <summary>
    /// A cancelled pick returns an empty list, so `LoadMediaFiles` only reports that nothing usable
    /// was chosen.
    /// </summary>
    private async void AddMedia_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".bmp");
        picker.FileTypeFilter.Add(".mp4");
        picker.FileTypeFilter.Add(".mov");
        picker.FileTypeFilter.Add(".wmv");
        picker.FileTypeFilter.Add(".avi");
        picker.FileTypeFilter.Add(".mkv");
        // A desktop WinUI picker needs this window as its owner.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));

        var files = await picker.PickMultipleFilesAsync();
        LoadMediaFiles(files, startOutput: true);
    }

    /// <summary>
    /// Keeps every image in the order given but only the first video; if any video is present it
    /// wins and the images are dropped. For example, [a.png, b.mp4, c.jpg, d.mov] gives video b.mp4
    /// and no images.
    /// </summary>
    private void LoadMediaFiles(IReadOnlyList<StorageFile> files, bool startOutput = true)
    {
        var images = new List<StorageFile>();
        StorageFile? video = null;
        foreach (var file in files)
        {
            // The extension includes its leading dot, such as ".png", so the extension sets must
            // hold dotted values.
            var extension = System.IO.Path.GetExtension(file.Name);
            if (ImageExtensions.Contains(extension))
                images.Add(file);
            else if (video is null && VideoExtensions.Contains(extension))
                video = file;
        }
        if (images.Count == 0 && video is null)
        {
            StatusText.Text = "未选择可用的图片或视频";
            return;
        }
        // The decoder check comes before any field is changed, so a rejected video leaves the
        // current preview, output and settings as they were.
        if (video is not null && !HasVideoDecoder())
        {
            StatusText.Text = "系统缺少视频解码器（精简系统常见），无法解码该视频；图片功能不受影响"; return;
        }
        // All media fields are set before `ShowPreview`, `ConfigurePreviewCarousel`,
        // `UpdateMediaInfo` and `SaveSettings`, because those calls read them.
        _currentFile = video ?? images[0];
        _isImage = video is null;
        // For a video the image list is emptied, so the slideshow timer stays off.
        _currentImages = _isImage ? images : new List<StorageFile>();
        _pendingVideoFile = video;
        ShowPreview();
        ConfigurePreviewCarousel();
        UpdateMediaInfo();
        SaveSettings();
        // Drag-and-drop uses the default true as well, so both import paths try to start output.
        if (startOutput)
        {
            if (DriverManager.IsInstalled()) StartOutput();
            else StatusText.Text = "已选择媒体，但虚拟摄像头驱动未安装";
        }
    }

    /// <summary>
    /// Chooses the photo or video element from `_isImage` and always clears the old video first, so
    /// a playing clip stops before the view switches.
    /// </summary>
    private void ShowPreview()
    {
        EmptyState.Visibility = Visibility.Collapsed;
        if (_isImage)
        {
            ResetVideoPreview();
            VideoPreview.Visibility = Visibility.Collapsed;
            PhotoPreview.Visibility = Visibility.Visible;
            PhotoPreview.Source = new BitmapImage(new Uri(_currentFile!.Path));
        }
        else
        {
            ResetVideoPreview();
            PhotoPreview.Source = null;
            PhotoPreview.Visibility = Visibility.Collapsed;
            VideoPreview.Visibility = Visibility.Visible;
            // The looping setting is copied from `LoopToggle` at load time only; changing the
            // toggle later does not reach this player here.
            VideoPreview.Source = MediaSource.CreateFromStorageFile(_currentFile!);
            VideoPreview.MediaPlayer.IsLoopingEnabled = LoopToggle.IsOn;
            VideoPreview.MediaPlayer.Play();
        }
    }

    /// <summary>
    /// Each step is wrapped on its own, so a failure in one still lets the others run; the
    /// exceptions are discarded.
    /// </summary>
    private void ResetVideoPreview()
    {
        try { VideoPreview.MediaPlayer?.Pause(); } catch { }
        try { VideoPreview.Source = null; } catch { }
    }

    /// <summary>
    /// Restarts the slideshow clock at zero and index 0; the timer runs only for more than one
    /// image.
    /// </summary>
    private void ConfigurePreviewCarousel()
    {
        _previewCarouselTimer?.Stop();
        _previewCarouselIndex = 0;
        _previewCarouselClock.Restart();
        if (_isImage && _currentImages.Count > 1)
            _previewCarouselTimer?.Start();
    }

    /// <summary>
    /// Picks the slide from elapsed time rather than by counting ticks, so late or skipped ticks
    /// cannot drift. With 3 s slides and 4 images, 7,500 ms gives 7500/3000 = 2, so index 2; 12,000
    /// ms gives 4 % 4 = 0 and wraps. The 1,000 ms floor also keeps a zero or negative `GetSlideSec`
    /// from dividing by zero.
    /// </summary>
    private void TickPreviewCarousel()
    {
        if (!_isImage || _currentImages.Count <= 1)
        {
            _previewCarouselTimer?.Stop();
            return;
        }
        var interval = Math.Max(1000L, GetSlideSec() * 1000L);
        var index = (int)((_previewCarouselClock.ElapsedMilliseconds / interval) % _currentImages.Count);
        // Nothing is reloaded while the same slide is still due.
        if (index == _previewCarouselIndex) return;

        _previewCarouselIndex = index;
        PhotoPreview.Source = new BitmapImage(new Uri(_currentImages[index].Path));
    }

    /// <summary>
    /// Applies one slider value to both photo and video transforms; the "P0" format shows 1.5 as
    /// about 150% (spacing follows the culture).
    /// </summary>
    private void ApplyPreviewZoom()
    {
        var scale = PreviewZoomSlider.Value;
        PhotoZoomTransform.ScaleX = scale;
        PhotoZoomTransform.ScaleY = scale;
        VideoZoomTransform.ScaleX = scale;
        VideoZoomTransform.ScaleY = scale;
        PreviewZoomValue.Text = $"{scale:P0}";
    }

    /// <summary>
    /// Moves exactly one slider step per wheel event whatever the delta's size, clamped to the
    /// slider's range; a delta of 0 is ignored.
    /// </summary>
    private void PreviewViewport_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var delta = e.GetCurrentPoint(PreviewViewport).Properties.MouseWheelDelta;
        if (delta == 0) return;

        var step = PreviewZoomSlider.StepFrequency;
        PreviewZoomSlider.Value = Math.Clamp(
            PreviewZoomSlider.Value + (delta > 0 ? step : -step),
            PreviewZoomSlider.Minimum,
            PreviewZoomSlider.Maximum);
        e.Handled = true;
    }

    /// <summary>
    /// Draw and move modes exclude each other; the canvas takes pointer input only while one of
    /// them is on, and any pending text placement is cancelled.
    /// </summary>
    private void AnnotateToggle_Click(object sender, RoutedEventArgs e)
    {
        if (AnnotateToggle.IsChecked == true)
            MoveToggle.IsChecked = false;
        AnnotationCanvas.IsHitTestVisible = AnnotateToggle.IsChecked == true || MoveToggle.IsChecked == true;
        _textPlacementMode = false;
        StatusText.Text = AnnotateToggle.IsChecked == true ? "标注模式已开启：按住鼠标左键绘制" : "标注模式已关闭";
    }

    /// <summary>
    /// Index 1 is yellow, 2 blue, 3 white, and 0 or any other index red; a new brush is made on
    /// each call.
    /// </summary>
    private SolidColorBrush GetAnnotationBrush()
    {
        var color = AnnotationColorCombo.SelectedIndex switch
        {
            1 => Color.FromArgb(255, 255, 214, 10),
            2 => Color.FromArgb(255, 65, 148, 255),
            3 => Color.FromArgb(255, 255, 255, 255),
            _ => Color.FromArgb(255, 255, 82, 82)
        };
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Handles a press in priority order: move mode first, then a pending text placement, then a
    /// left-button stroke.
    /// </summary>
    private void AnnotationCanvas_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(AnnotationCanvas);
        if (MoveToggle.IsChecked == true)
        {
            _movingAnnotation = FindAnnotationAt(point.Position);
            if (_movingAnnotation is not null)
            {
                _lastMovePoint = point.Position;
                AnnotationCanvas.CapturePointer(e.Pointer);
                e.Handled = true;
            }
            return;
        }
        if (_textPlacementMode)
        {
            // The flag is cleared before the dialog starts, so a second click cannot open another;
            // the task is not awaited.
            _textPlacementMode = false;
            _ = AddTextAtAsync(point.Position);
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;
        _isDrawing = true;
        _activeStroke = new Polyline
        {
            Stroke = GetAnnotationBrush(),
            StrokeThickness = PenSizeSlider.Value,
            StrokeLineJoin = PenLineJoin.Round
        };
        _activeStroke.Points.Add(point.Position);
        AnnotationCanvas.Children.Add(_activeStroke);
        // The stroke is pushed onto the undo stack at press time, so undo can remove it even while
        // it is being drawn.
        _annotationUndo.Push(_activeStroke);
        UndoAnnotationButton.IsEnabled = true;
        // Pointer capture keeps move and release events arriving when the pointer leaves the
        // canvas.
        AnnotationCanvas.CapturePointer(e.Pointer);
        RequestAnnotationOverlayCapture();
        e.Handled = true;
    }

    private void AnnotationCanvas_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_movingAnnotation is not null)
        {
            var current = e.GetCurrentPoint(AnnotationCanvas).Position;
            // NaN means `Canvas.Left` was never set (strokes are placed by their points), which is
            // treated as 0. The element shifts by the delta since the last point: left 100 with
            // last (50,50) and current (60,45) becomes left 110, and top moves by −5.
            Canvas.SetLeft(_movingAnnotation, (double.IsNaN(Canvas.GetLeft(_movingAnnotation)) ? 0 : Canvas.GetLeft(_movingAnnotation)) + current.X - _lastMovePoint.X);
            Canvas.SetTop(_movingAnnotation, (double.IsNaN(Canvas.GetTop(_movingAnnotation)) ? 0 : Canvas.GetTop(_movingAnnotation)) + current.Y - _lastMovePoint.Y);
            _lastMovePoint = current;
            RequestAnnotationOverlayCapture();
            e.Handled = true;
            return;
        }
        // Moves without an active left-button stroke, such as hovering, are ignored.
        if (!_isDrawing || _activeStroke is null) return;
        _activeStroke.Points.Add(e.GetCurrentPoint(AnnotationCanvas).Position);
        RequestAnnotationOverlayCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Ends either a drag or a stroke and releases capture; the stroke stays on the canvas and on
    /// the undo stack.
    /// </summary>
    private void AnnotationCanvas_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_movingAnnotation is not null)
        {
            _movingAnnotation = null;
            AnnotationCanvas.ReleasePointerCapture(e.Pointer);
            RequestAnnotationOverlayCapture();
            e.Handled = true;
            return;
        }
        if (!_isDrawing) return;
        _isDrawing = false;
        AnnotationCanvas.ReleasePointerCapture(e.Pointer);
        _activeStroke = null;
        RequestAnnotationOverlayCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Turns annotate mode on through its own handler, so move mode is switched off and the canvas
    /// becomes hit-testable before the click that places the text.
    /// </summary>
    private void AddTextAnnotation_Click(object sender, RoutedEventArgs e)
    {
        if (AnnotateToggle.IsChecked != true)
        {
            AnnotateToggle.IsChecked = true;
            AnnotateToggle_Click(AnnotateToggle, new RoutedEventArgs());
        }
        _textPlacementMode = true;
        StatusText.Text = "请在预览画面中点击文字位置";
    }

    /// <summary>
    /// Asks for text in a dialog; closing it or leaving the text blank adds nothing. The trimmed
    /// text goes into a bordered block at the clicked point and is pushed onto the undo stack like
    /// a stroke.
    /// </summary>
    private async Task AddTextAtAsync(Point position)
    {
        var textBox = new TextBox
        {
            Width = 240,
            PlaceholderText = Localize("输入标注文字"),
            Foreground = GetAnnotationBrush(),
            Background = new SolidColorBrush(Color.FromArgb(190, 0, 0, 0))
        };
        // A `ContentDialog` needs the window's `XamlRoot` to be shown.
        var dialog = new ContentDialog
        {
            Title = T("添加文字标注", "Add text annotation", "テキスト注釈を追加"),
            Content = textBox,
            PrimaryButtonText = T("添加", "Add", "追加"),
            CloseButtonText = T("取消", "Cancel", "キャンセル"),
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(textBox.Text))
            return;

        var container = new Border
        {
            Padding = new Thickness(8, 4, 8, 4),
            Background = new SolidColorBrush(Color.FromArgb(125, 0, 0, 0)),
            CornerRadius = new CornerRadius(4)
        };
        var text = new TextBlock
        {
            Text = textBox.Text.Trim(),
            Foreground = GetAnnotationBrush(),
            FontSize = 28,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520
        };
        container.Child = text;
        Canvas.SetLeft(container, position.X);
        Canvas.SetTop(container, position.Y);
        AnnotationCanvas.Children.Add(container);
        _annotationUndo.Push(container);
        UndoAnnotationButton.IsEnabled = true;
        RequestAnnotationOverlayCapture();
    }

    /// <summary>
    /// Pops the most recent stroke or text block; moved items are removed too, since the stack
    /// holds the element itself. The button is disabled when the stack empties.
    /// </summary>
    private void UndoAnnotation_Click(object sender, RoutedEventArgs e)
    {
        if (_annotationUndo.Count == 0) return;
        var element = _annotationUndo.Pop();
        AnnotationCanvas.Children.Remove(element);
        UndoAnnotationButton.IsEnabled = _annotationUndo.Count > 0;
        RequestAnnotationOverlayCapture();
        StatusText.Text = "已撤销最近一项标注";
    }

    /// <summary>
    /// Searches children from last to first, so the topmost item wins. A stroke's box is the span
    /// of its points padded by 12 on each side and shifted by its canvas offset: points with x
    /// 20..80 and y 30..40 at left 5 hit for x 13..97 and y 18..52. Other elements use their
    /// position and actual size.
    /// </summary>
    private FrameworkElement? FindAnnotationAt(Point point)
    {
        for (var i = AnnotationCanvas.Children.Count - 1; i >= 0; i--)
        {
            if (AnnotationCanvas.Children[i] is not FrameworkElement element) continue;
            var left = double.IsNaN(Canvas.GetLeft(element)) ? 0 : Canvas.GetLeft(element);
            var top = double.IsNaN(Canvas.GetTop(element)) ? 0 : Canvas.GetTop(element);
            if (element is Polyline stroke && stroke.Points.Count > 0)
            {
                var minX = stroke.Points.Min(p => p.X) - 12;
                var maxX = stroke.Points.Max(p => p.X) + 12;
                var minY = stroke.Points.Min(p => p.Y) - 12;
                var maxY = stroke.Points.Max(p => p.Y) + 12;
                if (point.X >= left + minX && point.X <= left + maxX &&
                    point.Y >= top + minY && point.Y <= top + maxY)
                    return element;
                continue;
            }
            if (point.X >= left && point.X <= left + element.ActualWidth &&
                point.Y >= top && point.Y <= top + element.ActualHeight)
                return element;
        }
        return null;
    }

    private void MoveToggle_Click(object sender, RoutedEventArgs e)
    {
        if (MoveToggle.IsChecked == true)
            AnnotateToggle.IsChecked = false;
        AnnotationCanvas.IsHitTestVisible = MoveToggle.IsChecked == true || AnnotateToggle.IsChecked == true;
        StatusText.Text = T("拖动文字或笔迹即可移动", "Drag text or strokes to move them", "テキストや線をドラッグして移動");
    }

    /// <summary>
    /// Resets all annotation state, including a stroke in progress and pending text placement, then
    /// recaptures so the output overlay is emptied too.
    /// </summary>
    private void ClearAnnotations_Click(object sender, RoutedEventArgs e)
    {
        AnnotationCanvas.Children.Clear();
        _annotationUndo.Clear();
        UndoAnnotationButton.IsEnabled = false;
        _activeStroke = null;
        _isDrawing = false;
        _textPlacementMode = false;
        RequestAnnotationOverlayCapture();
        StatusText.Text = "已清除全部标注";
    }

    /// <summary>
    /// Handles three exact Chinese keys specially. Any other call gives the English or Japanese
    /// argument for languages 1 and 2, but fixed drag-to-move phrases for languages 3–8, which fits
    /// its one such caller, `MoveToggle_Click`.
    /// </summary>
    private string T(string chinese, string english, string japanese)
    {
        if (chinese == "添加") return Localize(chinese);
        if (chinese == "取消") return Localize(chinese);
        if (chinese == "添加文字标注")
            return _language switch
            {
                1 => "Add text annotation",
                2 => "テキスト注釈を追加",
                3 => "Añadir anotación de texto",
                4 => "Ajouter une annotation texte",
                5 => "Textanmerkung hinzufügen",
                6 => "텍스트 주석 추가",
                7 => "Adicionar anotação de texto",
                8 => "Добавить текстовую аннотацию",
                _ => chinese
            };
        return _language switch
        {
            1 => english,
            2 => japanese,
            3 => "Arrastrar para mover",
            4 => "Faire glisser pour déplacer",
            5 => "Zum Verschieben ziehen",
            6 => "드래그하여 이동",
            7 => "Arraste para mover",
            8 => "Перетащите для перемещения",
            _ => chinese
        };
    }

    /// <summary>
    /// Looks up the key whose Chinese, English, Japanese or additional translation
    /// equals the value, so text already shown in any language can be translated again. For
    /// example, "Add" with `_language` 2 resolves to "添加" and returns its Japanese text.
    /// </summary>
    private string Localize(string value)
    {
        var chineseKey = value;
        foreach (var item in LocalizedText)
        {
            if (item.Key == value || item.Value.English == value || item.Value.Japanese == value ||
                AdditionalTranslations.TryGetValue(item.Key, out var additional) && additional.Contains(value))
            {
                chineseKey = item.Key;
                break;
            }
        }
        // A second pass finds keys that exist only in `AdditionalTranslations`; a string found
        // nowhere stays its own key and is returned unchanged.
        if (chineseKey == value)
        {
            foreach (var item in AdditionalTranslations)
            {
                if (item.Key == value || item.Value.Contains(value))
                {
                    chineseKey = item.Key;
                    break;
                }
            }
        }
        if (_language == 0)
            return chineseKey;
        if (LocalizedText.TryGetValue(chineseKey, out var text))
        {
            if (_language == 1) return text.English;
            if (_language == 2) return text.Japanese;
        }
        // Additional arrays start at language 3, so language 8 reads index 5, and each array needs
        // six entries.
        if (_language >= 3 && AdditionalTranslations.TryGetValue(chineseKey, out var values))
            return values[_language - 3];
        // Falls back to English, then to the key itself.
        return LocalizedText.TryGetValue(chineseKey, out text) ? text.English : chineseKey;
    }

    /// <summary>
    /// Returns early if `LanguageCombo` is not yet set or has no selection, so neither the language
    /// nor the settings change.
    /// </summary>
    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageCombo is null || LanguageCombo.SelectedIndex < 0) return;
        _language = LanguageCombo.SelectedIndex;
        ApplyLanguage(RootLayout);
        SaveSettings();
    }

    /// <summary>
    /// Relabels each control from its current text, which is why `Localize` accepts text in every
    /// language; it then recurses into all visual children.
    /// </summary>
    private void ApplyLanguage(DependencyObject root)
    {
        if (root is TextBlock textBlock)
            textBlock.Text = Localize(textBlock.Text);
        if (root is Button button && button.Content is string buttonText)
            button.Content = Localize(buttonText);
        if (root is ToggleButton toggle && toggle.Content is string toggleText)
            toggle.Content = Localize(toggleText);
        if (root is CheckBox check && check.Content is string checkText)
            check.Content = Localize(checkText);
        if (root is ComboBoxItem item && item.Content is string itemText)
            item.Content = Localize(itemText);
        // Every `TextBox` that has placeholder text gets the annotation prompt, whatever it said
        // before.
        if (root is TextBox textBox && !string.IsNullOrEmpty(textBox.PlaceholderText))
            textBox.PlaceholderText = _language switch
            {
                1 => "Enter annotation text",
                2 => "注釈テキストを入力",
                3 => "Introducir texto",
                4 => "Saisir le texte",
                5 => "Text eingeben",
                6 => "텍스트 입력",
                7 => "Inserir texto",
                8 => "Введите текст",
                _ => "输入标注文字"
            };
        if (ToolTipService.GetToolTip(root) is string tip)
            ToolTipService.SetToolTip(root, Localize(tip));
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
            ApplyLanguage(VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// Clamps to the nine languages, 0–8; changing `SelectedIndex` can also raise
    /// `LanguageCombo_SelectionChanged`, which applies the language again and saves.
    /// </summary>
    private void SetLanguage(int language)
    {
        _language = Math.Clamp(language, 0, 8);
        LanguageCombo.SelectedIndex = _language;
        ApplyLanguage(RootLayout);
    }

    /// <summary>
    /// While a capture is in flight, further requests only mark that one more capture is due, which
    /// runs when it ends, so quick pointer moves do not stack captures and the last change still
    /// reaches the output. The flat-window flag is checked again after the await because it can
    /// change meanwhile. `ConfigureAwait(true)` resumes on the UI thread, which `StatusText` needs.
    /// </summary>
    private async void RequestAnnotationOverlayCapture()
    {
        if (_isFlatAnnotationWindow) return;
        if (_overlayCaptureRunning) { _overlayCaptureRequested = true; return; }
        try
        {
            _overlayCaptureRunning = true;
            var image = await CaptureAnnotationOverlayAsync().ConfigureAwait(true);
            if (_isFlatAnnotationWindow) return;
            _worker.SetOverlay(image);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"预览已就绪，但标注图层未能抓取：{ex.GetType().Name}";
        }
        finally
        {
            _overlayCaptureRunning = false;
            if (_overlayCaptureRequested)
            {
                _overlayCaptureRequested = false;
                RequestAnnotationOverlayCapture();
            }
        }
    }

    /// <summary>
    /// Renders the overlay layer (watermark and annotations) as the output sees it: premultiplied
    /// BGRA rows, top-down, at the layer's pixel size, with the preview mode that places the
    /// picture in it.
    /// </summary>
    private async Task<FrameOverlay> CaptureAnnotationOverlayAsync()
    {
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(OverlayLayer);
        var pixels = await bitmap.GetPixelsAsync();
        return new FrameOverlay
        {
            Width = bitmap.PixelWidth, Height = bitmap.PixelHeight, Pixels = pixels.ToArray(),
            PreviewMode = PreviewModeCombo.SelectedIndex
        };
    }

    /// <summary>
    /// Index 1 fills, 2 fills while cropping, and anything else fits uniformly; the same value goes
    /// to both preview elements.
    /// </summary>
    private void ApplyPreviewMode()
    {
        var stretch = PreviewModeCombo.SelectedIndex switch
        {
            1 => Stretch.Fill,
            2 => Stretch.UniformToFill,
            _ => Stretch.Uniform
        };
        PhotoPreview.Stretch = stretch;
        VideoPreview.Stretch = stretch;
    }

    /// <summary>
    /// The overlay carries the preview mode, so a change after start-up captures it again.
    /// </summary>
    private void PreviewModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyPreviewMode();
        if (!_initializing) RequestAnnotationOverlayCapture();
    }

    /// <summary>
    /// The theme is applied only to `RootLayout` and is not saved here.
    /// </summary>
    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RootLayout.RequestedTheme = ThemeCombo.SelectedIndex switch
        {
            1 => ElementTheme.Light,
            2 => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
    }

    /// <summary>
    /// Every drag is accepted as a copy; unusable files are filtered later in `LoadMediaFiles`.
    /// </summary>
    private void PreviewViewport_DragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "导入媒体";
        e.DragUIOverride.IsContentVisible = true;
    }

    /// <summary>
    /// Folders and other non-file items are dropped by `OfType`; if nothing remains,
    /// `LoadMediaFiles` only reports it.
    /// </summary>
    private async void PreviewViewport_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        var items = await e.DataView.GetStorageItemsAsync();
        var files = items.OfType<StorageFile>().ToList();
        LoadMediaFiles(files);
    }

    /// <summary>
    /// Output is stopped and awaited before the media fields are cleared and the empty state is
    /// shown.
    /// </summary>
    private async void ClearMedia_Click(object sender, RoutedEventArgs e)
    {
        await _worker.StopAsync();
        _currentFile = null;
        _pendingVideoFile = null;
        _currentImages.Clear();
        _previewCarouselTimer?.Stop();
        _previewCarouselClock.Reset();
        _previewCarouselIndex = 0;
        _isImage = false;
        PhotoPreview.Source = null;
        ResetVideoPreview();
        PhotoPreview.Visibility = Visibility.Collapsed;
        VideoPreview.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Visible;
        NowPlayingTitle.Text = "尚未选择媒体";
        NowPlayingSubtitle.Text = "摄像头设备名：Unity Video Capture";
        StatusText.Text = "已清空媒体，等待导入";
        SaveSettings();
    }

    /// <summary>
    /// Ctrl+O opens the picker, Space toggles output only when media is loaded, and Escape stops
    /// output only while it is running.
    /// </summary>
    private void RootLayout_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down) && e.Key == Windows.System.VirtualKey.O)
        {
            OpenFilesButton_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Windows.System.VirtualKey.Space && _currentFile is not null)
        {
            if (_worker.Running) StopOutput_Click(sender, new RoutedEventArgs());
            else StartOutput_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Windows.System.VirtualKey.Escape && _worker.Running)
        {
            StopOutput_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }
}
