using System.Buffers.Binary;
using DibdProtocol.Image;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using NorbeVik.Core.Rendering;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// 표출창(Live Output)에 보낼 화면 — 전광판이 지금 보여 주는 것을 호스트에서 재현한다.
/// 송출이 성공하면 그 내용을 따라간다: 스케줄 전송(<see cref="MirrorSchedule"/>) → 재생 리스트,
/// 실시간 문구(<see cref="ShowRealtimeMessage"/>) → 섹션 마키, 페이지 수 → 페이지 문구 사이클, 배경 이미지 → 섹션 아래의
/// 저장 이미지, 화면 채우기 → 정지 화면, LED 전원 끔 → 검은 화면, 창 열기(<see cref="StartInitPattern"/>) → 초기화 패턴.
/// 캔버스는 설정의 단·열 × 16px (화면구성 전송 → <see cref="Resize"/>로 다시 그린다).
/// <see cref="FramePublished"/>는 호출한 스레드에서 발화한다 (스케줄 전송 스레드일 수 있다).
/// </summary>
public sealed class LiveOutputFrameService
{
    private readonly SettingService _settings;
    private readonly DatFileService _dat;
    private readonly LogService _log;
    /// <summary>
    /// All content and player state changes and all renders happen under this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly LiveOutputContentState _content = new();
    private readonly InitPatternPlayer _init = new();
    private readonly PlaylistFramePlayer _playlist = new();
    private readonly MultiSectionMarqueePlayer _realtime = new();
    private readonly MultiSectionMarqueePlayer _pageCycle = new();
    private LiveOutputScheduleSnapshot? _schedule;
    private int _pageIndex;        // 페이지 사이클에서 보이는 페이지 (PageSlots의 번호 순)
    private int _backgroundImage;  // 배경 이미지 번호 (ImageStore의 키; 0 = 없음)
    private byte _fillColor;
    private long _lastTickMs = -1;

    public LiveOutputFrameService(SettingService settings, DatFileService dat, LogService log)
    {
        _settings = settings;
        _dat = dat;
        _log = log;
    }

    public event Action<LiveOutputFrame>? FramePublished;

    /// <summary>마지막으로 내보낸 프레임 (없으면 null).</summary>
    public LiveOutputFrame? Latest { get; private set; }

    /// <summary>실시간·페이지 문구를 그릴 폰트 (App: FontGroupRenderersProvider.Current). 없으면 문구는 그리지 못한다.</summary>
    public Func<FontGroupRenderers?>? FontProvider { get; set; }

    /// <summary>스케줄의 페이지 문구 항목(0x95로 따로 전송)의 섹션들 — 페이지 번호로 (App: SimulatorViewModel.SnapshotPageSections).</summary>
    public Func<int, IReadOnlyDictionary<byte, DisplayMessageSpec>?>? PageSectionsProvider { get; set; }

    /// <summary>재생 시계(ms). 플레이어들은 여기서 잰 경과 시간만큼 나아간다.</summary>
    internal Func<long> Clock { get; set; } = () => Environment.TickCount64;

    /// <summary>초기화 패턴을 처음부터 재생한다 (창 열기 등).</summary>
    public void StartInitPattern(string reason)
    {
        _log.Info($"표출창: 초기화 패턴 ({reason})");
        Show(() =>
        {
            _init.Reset(_settings.Current.DisplayRowSize, _settings.Current.DisplayColumnSize);
            _content.Active = LiveOutputActiveContent.InitPattern;
        });
    }

    /// <summary>애니메이션 한 틱: 활성 콘텐츠를 경과 시간만큼 진행하고, 화면이 바뀌었으면 내보낸다.</summary>
    public void TickAnimationFrame()
    {
        LiveOutputFrame? frame;
        lock (_gate)
        {
            var now = Clock();
            // The very first tick advances by 0, and the difference is clamped into int range.
            var delta = _lastTickMs < 0 ? 0 : (int)Math.Clamp(now - _lastTickMs, 0, int.MaxValue);
            _lastTickMs = now;
            switch (_content.Active)
            {
                case LiveOutputActiveContent.InitPattern: _init.TickInternal(delta); break;
                case LiveOutputActiveContent.Playlist: _playlist.TickInternal(delta); break;
                case LiveOutputActiveContent.Realtime: _realtime.TickInternal(delta); break;
                case LiveOutputActiveContent.PageCycle:
                    // When every section of the page is finished, the cycle moves to the next
                    // page; a section with no player counts as finished. A page with no sections
                    // is left on the next tick. The last page is never left.
                    _pageCycle.TickInternal(delta);
                    // 페이지의 섹션이 모두 끝에 닿으면 다음 페이지로; 마지막 페이지에는 머문다.
                    if (_pageIndex + 1 < _content.PageSlots.Count && PageAt(_pageIndex).Keys.All(id => _pageCycle.GetPlayer(id)?.CycleCompleted ?? true))
                        EnterPage(_pageIndex + 1);
                    break;
                // For static or empty content nothing is rendered or published.
                default: return; // 정지 화면·없음: 움직이지 않는다
            }
            frame = TakeIfChanged(RenderActive());
        }
        if (frame is not null) FramePublished?.Invoke(frame);
    }

    /// <summary>ScheduleTransferService.ScheduleMirror 입력: 전송에 성공한 스케줄을 재생 리스트로 재생한다.
    /// DAT는 풀어서, ANI는 첫 프레임으로, 페이지 문구는 <see cref="PageSectionsProvider"/>의 섹션을 그려서 한 페이지씩.
    /// 정보문구는 스냅샷에 내용이 없어 빠진다. DAT 이미지는 보드가 저장한 이미지로 그 번호에 둔다(배경 이미지).</summary>
    public void MirrorSchedule(LiveOutputScheduleSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Show(() =>
        {
            _schedule = snapshot;
            PlaySchedule();
            _content.Active = _content.BaseActive = LiveOutputActiveContent.Playlist;
            _content.RealtimeSections = null;
        });
    }

    private void PlaySchedule()
    {
        var (w, h) = CanvasSize();
        var pages = new List<LiveOutputPlaylistPage>();
        // The image store is cleared first, so DAT images from an earlier schedule are gone. A
        // background number may then point at nothing.
        _content.ImageStore.Clear();
        foreach (var e in _schedule!.Entries)
        {
            if (EntryCanvas(e, w, h) is { } canvas)
                pages.Add(new LiveOutputPlaylistPage(canvas, e.EnterEffectHex, e.ExitEffectHex, e.SpeedByte, e.HoldByte, e.SourceName));
            else
                _log.Debug($"표출창: [{e.ImageNumber}] {e.SourceName} — 그릴 내용 없음, 건너뜀");
        }
        _content.Playlist = new LiveOutputPlaylist(pages, _schedule.IsPla ? "PLA" : "BGP");
        _playlist.Reset(_content.Playlist, w, h);
    }

    /// <summary>SimulatorViewModel.HexMessageSent 입력: 보낸 표시 문구 페이로드를 섹션별로 재생한다.</summary>
    public bool ShowRealtimeMessage(byte[] payload)
    {
        if (!PacketParser.TryParseDisplayMessagePayload(payload, out var spec, out var error))
        {
            _log.Warn($"표출창: 문구 페이로드 해석 실패 ({error})");
            return false;
        }
        ShowRealtimeSpec(spec);
        return true;
    }

    /// <summary>실시간 문구 한 섹션 (ASCII 송출은 App이 PreviewInputAdapter.FromAsciiPacket으로 풀어 넘긴다).
    /// 보드처럼 같은 섹션 번호는 바꾸고 다른 섹션은 남긴다.</summary>
    public void ShowRealtimeSpec(DisplayMessageSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        Show(() =>
        {
            // Sections are merged only while realtime content is already showing; otherwise the
            // new message starts alone.
            var sections = _content.Active == LiveOutputActiveContent.Realtime && _content.RealtimeSections is { } prev
                ? new Dictionary<byte, DisplayMessageSpec>(prev)
                : new Dictionary<byte, DisplayMessageSpec>();
            // A message with the same section number replaces that section, and the other sections
            // stay.
            sections[spec.Header.Section] = spec;
            _content.RealtimeSections = sections;
            _content.Active = LiveOutputActiveContent.Realtime;
            ResetSections(_realtime, sections);
        });
    }

    /// <summary>SettingsViewModel.PageCountSent 입력: 페이지 문구 1..count(<see cref="PageSectionsProvider"/>; 빈 페이지는 빠진다)를
    /// 차례로 보인다. 페이지 사이클에서는 섹션이 끝에서 기다리고(<see cref="IPreviewSectionPlayer.WaitAtCycleEnd"/>), 모두 끝나면
    /// 다음 페이지로 넘어가며, 마지막 페이지에는 머문다.</summary>
    public void SetPageCount(int count) => Show(() =>
    {
        _content.PageCount = count;
        _content.PageSlots.Clear();
        // Pages without sections get no slot, so slot index and page number can differ. The
        // sections are copied into a new dictionary. A count of 0 or less leaves no slots, and an
        // empty page is entered.
        for (int page = 1; page <= count; page++)
            if (PageSectionsProvider?.Invoke(page) is { Count: > 0 } sections)
                _content.PageSlots[page] = new Dictionary<byte, DisplayMessageSpec>(sections);
        _content.Active = _content.BaseActive = LiveOutputActiveContent.PageCycle;
        EnterPage(0);
    });

    /// <summary>SettingsViewModel.PageResetSent 입력: 페이지 사이클이 첫 페이지로 돌아간다.</summary>
    public void RestartPageCycle() => Show(() =>
    {
        if (_content.Active == LiveOutputActiveContent.PageCycle) EnterPage(0);
    });

    /// <summary>SettingsViewModel.BackgroundImageSent 입력: 그 번호의 저장 이미지(<see cref="LiveOutputContentState.ImageStore"/>)를
    /// 문구 섹션 아래에 깐다. 0이나 저장되지 않은 번호는 배경 없음.</summary>
    public void SetBackgroundImage(int number) => Show(() =>
    {
        _backgroundImage = number;
        // Reset is where the background reaches the players, so realtime or page content restarts
        // from the beginning.
        if (_content.Active == LiveOutputActiveContent.Realtime && _content.RealtimeSections is { } sections) ResetSections(_realtime, sections);
        if (_content.Active == LiveOutputActiveContent.PageCycle) EnterPage(_pageIndex);
    });

    /// <summary>SettingsViewModel.ScreenSizeSent 입력: 설정의 새 크기로 지금 콘텐츠를 다시 그린다.</summary>
    public void Resize() => Show(() =>
    {
        switch (_content.Active)
        {
            case LiveOutputActiveContent.InitPattern: _init.Reset(_settings.Current.DisplayRowSize, _settings.Current.DisplayColumnSize); break;
            // With no schedule, the playlist is left as it is.
            case LiveOutputActiveContent.Playlist when _schedule is not null: PlaySchedule(); break;
            case LiveOutputActiveContent.Realtime when _content.RealtimeSections is { } sections: ResetSections(_realtime, sections); break;
            case LiveOutputActiveContent.PageCycle: EnterPage(_pageIndex); break;
            case LiveOutputActiveContent.Static: _content.StaticFrame = Filled(_fillColor); break;
        }
    });

    /// <summary>SettingsViewModel.SectionEffectSent 입력: 섹션 동시 표출(true) / 개별 표출.</summary>
    public void SetSimultaneousCycle(bool simultaneous)
    {
        // No frame is published here; the next tick shows the change.
        lock (_gate) _realtime.SetSimultaneousCycle(simultaneous);
    }

    /// <summary>SettingsViewModel.LedPowerSent 입력: 끄면 검은 화면, 켜면 하던 콘텐츠.</summary>
    public void SetPower(bool on) => Show(() => _content.PowerOn = on);

    /// <summary>SettingsViewModel.ScreenFillSent 입력: 색 번호를 송출과 같은 표(<see cref="ViewModels.SettingsViewModel.FillScreenColor"/>)의
    /// 바이트로 바꿔 화면을 채운다.</summary>
    public void FillScreen(int colorIndex) => Show(() =>
    {
        _fillColor = ViewModels.SettingsViewModel.FillScreenColor(colorIndex);
        _content.StaticFrame = Filled(_fillColor);
        _content.Active = LiveOutputActiveContent.Static;
    });

    private LiveOutputFrame Filled(byte color)
    {
        var (w, h) = CanvasSize();
        // One byte per pixel.
        var px = new byte[w * h];
        Array.Fill(px, color);
        return new LiveOutputFrame(px, w, h);
    }

    // 페이지 사이클의 index번째 페이지(번호 순)를 처음부터.
    private void EnterPage(int index)
    {
        _pageIndex = index;
        var page = PageAt(index);
        ResetSections(_pageCycle, page);
        // WaitAtCycleEnd is set on the players present after Reset. Each section then stops at its
        // end, so the page advances only once all of them have.
        foreach (var id in page.Keys)
            if (_pageCycle.GetPlayer(id) is { } player) player.WaitAtCycleEnd = true;
    }

    /// <summary>
    /// Slots are taken in page-number order, so with slots 1 and 3, index 1 is page 3. An index out
    /// of range gives an empty page.
    /// </summary>
    private IReadOnlyDictionary<byte, DisplayMessageSpec> PageAt(int index) =>
        _content.PageSlots.OrderBy(p => p.Key).Select(p => p.Value).ElementAtOrDefault(index) ?? new Dictionary<byte, DisplayMessageSpec>();

    // 섹션들을 처음부터, 배경 이미지가 있으면 그 위에.
    private void ResetSections(MultiSectionMarqueePlayer player, IReadOnlyDictionary<byte, DisplayMessageSpec> sections)
    {
        if (FontProvider?.Invoke() is not { } fonts)
        {
            _log.Warn("표출창: 폰트가 없어 문구를 그릴 수 없습니다 — 폰트 설정을 확인하세요.");
            // Without fonts, the player is not reset and keeps what it had.
            return;
        }
        var (w, h) = CanvasSize();
        var background = _content.ImageStore.TryGetValue(_backgroundImage, out var image) ? Fit(image.Rgb332, image.Width, image.Height, w, h) : null;
        player.Reset(sections, fonts, w, h, out _, background);
    }

    private void Show(Action change)
    {
        LiveOutputFrame? frame;
        lock (_gate)
        {
            change();
            // The clock is restamped so the next tick does not apply the time before the change to
            // the new content.
            _lastTickMs = Clock();
            frame = TakeIfChanged(RenderActive());
        }
        // The frame is published after the lock is released, so handlers never run with the gate
        // held.
        if (frame is not null) FramePublished?.Invoke(frame);
    }

    /// <summary>
    /// Width is columns × 16 and height is rows × 16, each at least 1; 4 rows and 8 columns give
    /// 128×64.
    /// </summary>
    private (int W, int H) CanvasSize() =>
        (Math.Max(1, _settings.Current.DisplayColumnSize * 16), Math.Max(1, _settings.Current.DisplayRowSize * 16));

    private LiveOutputFrame? RenderActive()
    {
        if (!_content.PowerOn)
        {
            var (w, h) = CanvasSize();
            // A zero-filled buffer, one byte per pixel, gives the black screen.
            return new LiveOutputFrame(new byte[w * h], w, h);
        }
        switch (_content.Active)
        {
            case LiveOutputActiveContent.InitPattern:
                return _init.RenderCurrentFrame() is { } init ? new LiveOutputFrame(init, _init.CanvasWidth, _init.CanvasHeight) : null;
            case LiveOutputActiveContent.Playlist:
                return _playlist.RenderCurrentFrame() is { } page ? new LiveOutputFrame(page, _playlist.CanvasWidth, _playlist.CanvasHeight) : null;
            case LiveOutputActiveContent.Realtime:
            case LiveOutputActiveContent.PageCycle:
                // 폰트가 없으면 RenderCombined는 null; 폰트가 없는 섹션은 건너뛰고 나머지를 그린다.
                var player = _content.Active == LiveOutputActiveContent.Realtime ? _realtime : _pageCycle;
                var o = (RenderAllOutcome?)player.RenderCombined();
                // Null means nothing is published and Latest keeps the previous frame.
                return o is null || player.SectionCount == 0 ? null : new LiveOutputFrame(o.Rgb332, o.Width, o.Height);
            case LiveOutputActiveContent.Static:
                return _content.StaticFrame;
            default:
                return null;
        }
    }

    // 바뀐 프레임만 Latest로 삼아 돌려준다 (같은 화면을 거듭 내보내지 않는다).
    private LiveOutputFrame? TakeIfChanged(LiveOutputFrame? frame)
    {
        if (frame is null) return null;
        // Frames are compared byte for byte, so an identical frame is not published again.
        if (Latest is { } last && last.Width == frame.Width && last.Height == frame.Height
            && last.Rgb332.AsSpan().SequenceEqual(frame.Rgb332))
            return null;
        Latest = frame;
        return frame;
    }

    private byte[]? EntryCanvas(LiveOutputScheduleEntry e, int w, int h)
    {
        switch (e.FileType)
        {
            case 1:
                // FileType 1 never yields a canvas, so these entries are always skipped.
                return null;
            case 2:
                var sections = PageSectionsProvider?.Invoke(e.MarkerPageNumber);
                var fonts = FontProvider?.Invoke();
                return sections is { Count: > 0 } && fonts is not null
                    ? SectionFrameRenderer.Render(sections, w, h, fonts)
                    : null;
            default:
                var image = e.IsAni ? AniFirstFrame(e.RawData) : _dat.Decode(e.RawData);
                if (image is not { } img) return null;
                // Only DAT images are stored, keyed by ImageNumber, and a later entry with the
                // same number overwrites the earlier one. ANI frames are not stored.
                if (!e.IsAni) _content.ImageStore[e.ImageNumber] = new LiveOutputStoredImage(img.PixelData, img.Width, img.Height, e.SourceName);
                return Fit(img.PixelData, img.Width, img.Height, w, h);
        }
    }

    // ANI: [4..5] 폭, [6..7] 높이, 16부터 프레임 (첫 프레임만; 입력 탭 미리보기와 같다).
    private static (int Width, int Height, byte[] PixelData)? AniFirstFrame(byte[] raw)
    {
        if (raw.Length <= AniFileBuilder.HeaderSize) return null;
        int w = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(4));
        int h = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(6));
        // The frame needs one byte per pixel after the header; 64×32 requires 2048 bytes past it.
        if (w == 0 || h == 0 || raw.Length < AniFileBuilder.HeaderSize + w * h) return null;
        return (w, h, raw.AsSpan(AniFileBuilder.HeaderSize, w * h).ToArray());
    }

    // 이미지를 캔버스 왼쪽 위에 놓는다: 넘치면 자르고 모자라면 검정.
    private static byte[] Fit(byte[] src, int srcW, int srcH, int w, int h)
    {
        var dst = new byte[w * h];
        // The copy goes row by row, with source stride srcW and canvas stride w. A 200-wide image
        // on a 128-wide canvas copies 128 bytes of each row. Bytes not copied stay 0.
        int copyW = Math.Min(srcW, w), copyH = Math.Min(srcH, h);
        for (int y = 0; y < copyH; y++)
            Array.Copy(src, y * srcW, dst, y * w, copyW);
        return dst;
    }
}
