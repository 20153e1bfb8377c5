/*
 * Runs one background thread that turns the current job into frames for a virtual camera sender,
 * which stays open across jobs. Start, StopAsync and the option setters change state under _gate,
 * and every new job gets a higher Version. The thread takes a snapshot of the job on each pass and
 * rebuilds its video or image sources only when that version changes. Video is pushed sample by
 * sample through the decoder and paced to its timestamps, while still images are decoded once and
 * resent about every 33 ms. Every frame is zoomed, then overlaid, then sent.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Media.MediaFoundation;

namespace TelsaTix.Media;

/// <summary>
/// 推流线程：视频、静态图片（可轮播）驱动的推流。共享一个 UnityCapture 发送器，
/// 开始/切换时不重建发送器。
/// </summary>
internal sealed class StreamWorker : IDisposable
{
    /// <summary>
    /// Compared against COMException.HResult when decoder input is pushed.
    /// </summary>
    private const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);

    private readonly UnityCaptureSender _sender = new();
    private readonly System.Diagnostics.Stopwatch _clock = new();
    private readonly object _gate = new();
    private Thread? _thread;
    private volatile bool _stop;
    private long _frames;
    private FrameOverlay? _overlay;

    /// <summary>
    /// Start and StopAsync replace this object rather than reset it. SetZoom and UpdateOptions
    /// change the current instance in place, so the worker sees those changes through the reference
    /// it already holds and no source rebuild is needed.
    /// </summary>
    private Job _job = new();

    public bool Running => _running;
    public bool Stopping => _stopping;
    public long Frames => Interlocked.Read(ref _frames);
    public long WantSignals => _sender.WantSignals;

    /// <summary>
    /// Average frames per second since the clock last restarted; for example, 300 frames over 10 s
    /// gives 30. Under 0.2 s it reports 0 so early figures are not wild.
    /// </summary>
    public double Fps => _clock.Elapsed.TotalSeconds > 0.2
        ? Frames / _clock.Elapsed.TotalSeconds
        : 0;

    public event Action<string>? StatusChanged;
    public event Action? StateChanged;

    /// <summary>
    /// ThreadMain also calls Open before streaming and ends if that fails.
    /// </summary>
    public void EnsureStandby()
    {
        _sender.Open();
    }

    public bool Start(string? videoPath, string[]? imagePaths, bool loop, bool mirror, int slideSec,
        double zoom = 1.0, MediaFrameSource? live = null)
    {
        MediaFrameSource? replaced;
        lock (_gate)
        {
            // Refused while _stopping is set, which StopAsync leaves true for as long as the old
            // thread is still alive.
            if (_stopping)
            {
                StatusChanged?.Invoke("正在停止上一轮输出，请稍候");
                return false;
            }

            // The higher Version is what tells the running thread to release its current sources
            // and load the new paths. Slide time and zoom are clamped here the same way as in the
            // setters.
            replaced = _job.Live;
            _job = new Job
            {
                VideoPaths = videoPath != null ? [videoPath] : Array.Empty<string>(),
                ImagePaths = imagePaths ?? Array.Empty<string>(),
                Loop = loop,
                Mirror = mirror,
                SlideSec = Math.Clamp(slideSec, 1, 60),
                Zoom = Math.Clamp(zoom, 0.5, 2.0),
                Live = live,
                Version = _job.Version + 1
            };

            Signature = $"{videoPath}|{string.Join(";", imagePaths ?? [])}|{loop}|{mirror}|{slideSec}";
            _stop = false;
            _frames = 0;
            _clock.Restart();
            _running = true;
            _stopping = false;

            // A thread that is still alive is reused and picks up the new job on its next pass. A
            // new thread starts only when none is alive.
            if (_thread is not { IsAlive: true })
            {
                _thread = new Thread(ThreadMain) { IsBackground = true, Name = "VirtualCameraStream" };
                _thread.Start();
            }
        }

        // A replaced live source is stopped here (off the caller's thread) even if the thread never
        // got to it; the thread's own Dispose of it is then an empty second call.
        if (replaced is not null) _ = Task.Run(replaced.Dispose);
        StateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Starts output from a live source (camera or window), which the worker owns from now on and
    /// disposes when the job changes or the thread ends. On false the caller keeps it.
    /// </summary>
    public bool StartLive(MediaFrameSource source, bool mirror, double zoom = 1.0) =>
        Start(null, null, false, mirror, 1, zoom, source);

    /// <summary>
    /// 同一轮输出中实时更新缩放。
    /// </summary>
    public void SetZoom(double zoom)
    {
        lock (_gate)
        {
            _job.Zoom = Math.Clamp(zoom, 0.5, 2.0);
        }
    }

    /// <summary>同一轮输出中实时更新轮播选项。</summary>
    public void UpdateOptions(bool loop, bool mirror, int slideSec)
    {
        lock (_gate)
        {
            _job.Loop = loop;
            _job.Mirror = mirror;
            _job.SlideSec = Math.Clamp(slideSec, 1, 60);
        }
    }

    /// <summary>
    /// 设置叠加层；读写都在锁内。
    /// 叠加层由调用方管理，这里只持引用、不 Dispose。
    /// </summary>
    public void SetOverlay(FrameOverlay? overlay)
    {
        lock (_gate)
        {
            _overlay = overlay;
        }
    }

    /// <summary>异步停止推流线程</summary>
    public Task StopAsync()
    {
        Thread? thread;
        MediaFrameSource? replaced;
        lock (_gate)
        {
            _stop = true;
            replaced = _job.Live;
            // This empty job with a higher Version makes the worker break out at its next version
            // check.
            _job = new Job { Version = _job.Version + 1 };
            thread = _thread;
            _running = false;
            _stopping = thread is { IsAlive: true };
        }

        _clock.Reset();
        if (replaced is not null) _ = Task.Run(replaced.Dispose);
        StateChanged?.Invoke();

        // There is either no live thread to wait for, or the call comes from the worker itself,
        // where Join would wait on its own thread. In both cases the state is settled at once.
        if (thread is not { IsAlive: true } || thread == Thread.CurrentThread)
        {
            lock (_gate)
            {
                if (_thread == thread)
                {
                    _thread = null;
                }

                _stopping = false;
            }
            StateChanged?.Invoke();
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            // Waits up to 8 s on a pool thread. If the thread is still alive after that, _stopping
            // stays true and Start keeps refusing until the thread's own finally clears it.
            var exited = thread.Join(8000);
            lock (_gate)
            {
                if (_thread == thread && !thread.IsAlive)
                {
                    _thread = null;
                }
                _stopping = thread.IsAlive;
            }
            StateChanged?.Invoke();
            if (!exited)
            {
                StatusChanged?.Invoke("警告：推流线程未能及时退出");
            }
        });
    }

    /// <summary>停止生产帧（保留发送器会话）</summary>
    public void Stop()
    {
        // Blocks the caller until the worker exits or the 8 s wait runs out.
        StopAsync().GetAwaiter().GetResult();
    }

    // ---- 视频/图片推流 ----

    private unsafe void ThreadMain()
    {
        // An activeVersion of -1 matches no job, so the first pass always loads sources.
        long activeVersion = -1;
        // The job this thread was started for; with activeVersion, what it has taken up to its end.
        long startVersion = Volatile.Read(ref _job).Version;
        VideoFrameSource? vsrc = null;
        MediaFrameSource? live = null;
        // 静态图片/多图轮播：全部帧常驻内存，到期只切换索引，不再解码。
        List<MediaFrameSource.Frame> carousel = new();
        var scaler = new FrameScaler();
        var overlayComp = new FrameOverlayCompositor();
        var carouselTimer = new System.Diagnostics.Stopwatch();
        int carouselIndex = 0;
        int sw = 0, sh = 0;   // 首张图片的原生尺寸（用于状态文本）
        // streamBase is the timestamp, in 100 ns units, that lines up with clock zero; -1 means
        // the next decoded frame sets it.
        long streamBase = -1;

        try
        {
            // 一次性初始化共享发送器；失败则报错退出。
            if (!_sender.Open())
            {
                StatusChanged?.Invoke("虚拟摄像头初始化失败：请先以管理员身份安装驱动");
                return;
            }

            while (!_stop)
            {
                Job job;
                lock (_gate)
                {
                    // Only the reference is taken under the lock, and field changes made later by
                    // the setters show up on later passes.
                    job = _job;
                }

                // 作业版本变化时切换视频/图片来源（共享发送器保持推流连续性）
                if (job.Version != activeVersion)
                {
                    // The old video source and image frames are released before anything new is
                    // opened, and the carousel and pacing state is reset.
                    vsrc?.Dispose();
                    vsrc = null;
                    live?.Dispose();
                    live = null;
                    foreach (var c in carousel)
                    {
                        c.Dispose();
                    }

                    carousel.Clear();
                    carouselTimer.Reset();
                    carouselIndex = 0;
                    streamBase = -1;
                    activeVersion = job.Version;

                    // StopAsync's empty job, or any job with no paths, ends the loop.
                    if (_stop || (job.VideoPaths.Length == 0 && job.ImagePaths.Length == 0 && job.Live == null))
                    {
                        break;
                    }

                    if (job.Live != null)
                    {
                        live = job.Live;
                        StatusChanged?.Invoke("正在输出实时画面（滤镜自动缩放）");
                    }
                    // A video path takes precedence over any image paths.
                    else if (job.VideoPaths.Length > 0)
                    {
                        vsrc = VideoFrameSource.Open(job.VideoPaths[0]);
                        StatusChanged?.Invoke($"正在输出视频（{vsrc.Width}×{vsrc.Height} → 滤镜自动缩放）");
                    }
                    else
                    {
                        // 静态图片:轮播图片在此一次性全部解码进内存,运行中切换只是复用已有帧、不再解码(见下方轮播分支)。
                        // GetAwaiter().GetResult() 是刻意的:推流线程是专用 OS 线程而非线程池线程,
                        // 阻塞等 WinRT 解码完成属预期行为,不影响其他线程池工作。
                        foreach (string path in job.ImagePaths)
                        {
                            // Each image source is disposed as soon as its single frame is taken.
                            // The frame stays in carousel until the next version change or until
                            // the thread exits. A decode error propagates to the outer catch and
                            // ends the thread.
                            using var image = MediaFrameSource.Open(path);
                            var frame = image.ReadFrame(out _) ??
                                throw new InvalidOperationException("无法解码图片：" + Path.GetFileName(path));
                            carousel.Add(frame);
                        }


                        sw = carousel[0].Width;
                        sh = carousel[0].Height;

                        if (job.ImagePaths.Length > 1)
                        {
                            StatusChanged?.Invoke($"多图轮播中：{carousel.Count} 张 · 每 {job.SlideSec} 秒切换（{sw}×{sh}）");
                        }
                        else
                        {
                            StatusChanged?.Invoke($"正在输出图片（{sw}×{sh} → 滤镜自动缩放）");
                        }
                        carouselTimer.Restart();
                    }

                    // Restarting the clock anchors both pacing and the Fps figure to the new job.
                    _clock.Restart();
                }

                if (live != null) // —— 摄像头/窗口：发送最新一帧
                {
                    // Until the first picture arrives there is nothing to send. Each pass sends
                    // the latest one, scaled and overlaid like a still image, with the whole
                    // overlay since no preview picture stands for it.
                    using var latest = live.ReadFrame(out _);
                    if (latest != null)
                    {
                        var scaled = scaler.Scale(latest.Span, latest.Width, latest.Height, job.Zoom);
                        var sample = overlayComp.Composite(scaled, latest.Width, latest.Height, GetOverlay(), wholeOverlay: true);
                        if (_sender.SendFrame(sample, latest.Width, latest.Height, true, job.Mirror))
                        {
                            Interlocked.Increment(ref _frames);
                        }
                    }
                    Thread.Sleep(33);
                }
                else if (vsrc != null) // —— 视频：逐帧驱动
                {
                    IMFSample* vsamp = vsrc.ReadCompressedSample(out long sampleTs);
                    if (vsamp == null)    // 源结束 → 循环或结束
                    {
                        if (!job.Loop)
                        {
                            StatusChanged?.Invoke("视频播放完毕");
                            // Without looping, the thread idles in 100 ms steps until a stop or a
                            // new job arrives, and the video source stays open in the meantime.
                            while (!_stop && Volatile.Read(ref _job).Version == activeVersion) { Thread.Sleep(100); }
                        }
                        else
                        {
                            vsrc.Dispose();
                            // Looping reopens the file from the start and clears streamBase, so
                            // the new first frame is anchored to the current clock.
                            vsrc = VideoFrameSource.Open(job.VideoPaths[0]);
                            streamBase = -1;
                        }
                    }
                    else
                    {
                        try
                        {
                            vsrc.PushDecoderInput(vsamp);
                        }
                        catch (COMException ce) when (ce.HResult == MF_E_NOTACCEPTING) // 解码器输出未取走，先排空
                        {
                            // Ready output is pulled and sent first so the decoder can accept
                            // input again, and then the same sample is pushed once more.
                            DrainDecoder(vsrc, ref streamBase, scaler);
                            vsrc.PushDecoderInput(vsamp);
                        }
                        finally
                        {
                            // The compressed sample is released whether the push succeeded or
                            // threw.
                            vsamp->Release();
                        }

                        // 喂入后拉出所有已就绪的帧
                        // A new job (Start restarts the clock) ends both loops at once.
                        while (!_stop && Volatile.Read(ref _job).Version == activeVersion)
                        {
                            long ts;
                            try
                            {
                                // When no frame is ready, or the decoder reports an error, control
                                // returns to reading the next compressed sample.
                                if (!vsrc.TryPullDecoderOutput(out ts)) break;
                            }
                            catch (COMException) { break; }

                            using var frame = vsrc.ConvertDecoderOutput();
                            // Pacing example: a first frame with ts 5,000,000 at clock 100 ms
                            // gives streamBase 4,000,000. A later frame with ts 5,333,333 then
                            // gives elapsedMs 133, so the loop waits until the clock reads 133 ms.
                            if (streamBase < 0) streamBase = ts - _clock.ElapsedMilliseconds * 10_000;
                            long elapsedMs = (ts - streamBase) / 10_000;
                            // 节奏：按视频 PTS 节奏，等到墙钟追上，短时间 sleep 避免忙等
                            while (!_stop && Volatile.Read(ref _job).Version == activeVersion &&
                                   _clock.ElapsedMilliseconds < elapsedMs)
                            {
                                Thread.Sleep(2);
                            }
                            // 叠加层在缩放之后合成
                            var scaled = scaler.Scale(frame.Span, vsrc.Width, vsrc.Height, job.Zoom);
                            var sample = overlayComp.Composite(scaled, vsrc.Width, vsrc.Height, GetOverlay());
                            if (_sender.SendFrame(sample, vsrc.Width, vsrc.Height, true, job.Mirror))
                            {
                                Interlocked.Increment(ref _frames);
                            }
                        }
                    }
                }
                else if (carousel.Count > 0) // —— 静态图;多图轮播(切换只切索引,不解码)
                {
                    if (carousel.Count > 1)
                    {
                        var interval = Math.Max(1000L, job.SlideSec * 1000L);

                        // The index comes from total elapsed time rather than a counter. For
                        // example, with 3 images every 5 s, 12,000 ms gives index 2 and 16,000 ms
                        // wraps to 0.
                        int target = (int)((carouselTimer.ElapsedMilliseconds / interval) % carousel.Count);
                        if (target != carouselIndex)
                        {
                            carouselIndex = target;
                            StatusChanged?.Invoke($"轮播已切换：{carouselIndex + 1}/{carousel.Count}");
                        }
                    }

                    var src = carousel[carouselIndex];
                    int srcW = src.Width;
                    int srcH = src.Height;
                    // The same still frame is scaled and blended on every pass, so zoom, overlay
                    // and mirror changes show without decoding again.
                    var scaled = scaler.Scale(src.Span, srcW, srcH, job.Zoom);
                    var sample = overlayComp.Composite(scaled, srcW, srcH, GetOverlay());

                    if (_sender.SendFrame(sample, srcW, srcH, true, job.Mirror))
                    {
                        Interlocked.Increment(ref _frames);
                    }

                    // The 33 ms pause allows at most about 30 sends per second, in line with
                    // TargetFps.
                    Thread.Sleep(33);
                }
                else
                {
                    Thread.Sleep(50);
                }
            }
        }
        catch (Exception ex)
        {
            // Any error, including a failed image decode, is reported and logged, and then the
            // thread ends.
            StatusChanged?.Invoke("输出错误：" + ex.Message);
            App.Log("StreamWorker", ex.ToString());
        }
        finally
        {
            vsrc?.Dispose();
            live?.Dispose();
            foreach (var c in carousel)
            {
                c.Dispose();
            }

            carousel.Clear();
            // _thread is cleared only if it still refers to this thread, and _stopping is cleared
            // so that Start can run again. A job that Start handed to this thread after it last
            // took one, while it was already ending, gets a new thread instead.
            lock (_gate)
            {
                if (_thread == Thread.CurrentThread)
                {
                    _thread = null;
                }
                if (_thread == null && !_stop && _job.Version > Math.Max(activeVersion, startVersion))
                {
                    _thread = new Thread(ThreadMain) { IsBackground = true, Name = "VirtualCameraStream" };
                    _thread.Start();
                }
                else
                {
                    _running = false;
                    _stopping = false;
                }
            }
            StateChanged?.Invoke();
        }

        // Reached after a break or a caught error. _stop tells a requested stop apart from a job
        // that simply ran out.
        StatusChanged?.Invoke(_stop ? "已停止输出" : "输出已结束");
    }

    /// <summary>把解码器已就绪的输出全部取出并发送(缩放/叠加同主路径)。</summary>
    private void DrainDecoder(VideoFrameSource vsrc, ref long first, FrameScaler scaler)
    {
        // Zoom and mirror are read live under the lock because no job snapshot is passed in. The
        // new compositor gives this path its own buffer. These frames are sent immediately without
        // pacing, but first is still anchored so that later frames are paced from it.
        var overlayComp = new FrameOverlayCompositor();
        while (!_stop)
        {
            long ts;
            try
            {
                if (!vsrc.TryPullDecoderOutput(out ts)) break;
            }
            catch (COMException) { break; }
            using var frame = vsrc.ConvertDecoderOutput();
            if (first < 0) first = ts - _clock.ElapsedMilliseconds * 10_000;

            var scaled = scaler.Scale(frame.Span, vsrc.Width, vsrc.Height, JobZoom());
            var sample = overlayComp.Composite(scaled, vsrc.Width, vsrc.Height, GetOverlay());
            if (_sender.SendFrame(sample, vsrc.Width, vsrc.Height, true, JobMirror()))
                Interlocked.Increment(ref _frames);
        }
    }

    private bool JobMirror()
    {
        lock (_gate) { return _job.Mirror; }
    }

    private double JobZoom()
    {
        lock (_gate) { return _job.Zoom; }
    }

    private FrameOverlay? GetOverlay()
    {
        lock (_gate) { return _overlay; }
    }

    /// <summary>
    /// Stops frame production first, then closes the shared sender.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _sender.Close();
    }

    public const int TargetFps = 30;

    private volatile bool _running;
    private volatile bool _stopping;

    /// <summary>当前作业签名（视频路径+图片+轮播/镜像选项）。</summary>
    public string Signature { get; private set; } = "";

    /// <summary>
    /// Version is the only field ThreadMain compares when deciding whether to rebuild sources.
    /// </summary>
    private sealed class Job
    {
        public bool Loop;
        public bool Mirror;
        public long Version;
        public string[] VideoPaths = Array.Empty<string>();
        public string[] ImagePaths = Array.Empty<string>();
        /// <summary>A camera or window source; when set, the paths are empty.</summary>
        public MediaFrameSource? Live;
        public int SlideSec = 5;
        public double Zoom = 1.0;
    }
}
