/*
 * Sends the schedule tab's enabled entries to the display board over one transfer session, and
 * builds every binary payload that goes with them. SendAllAsync reads each content file and may
 * convert a DAT into a two-section split image. It numbers 1024-byte blocks separately for ANI and
 * DAT items, then sends, in order: display configuration, Display STOP, page text data, the
 * schedule list, info text, ANI blocks, DAT blocks and Display START. The schedule list is a
 * 16-byte header plus one 104-byte entry per item, and its start-block numbers must match the
 * global chunk numbers sent afterwards. Content blocks pass through a retry wrapper, and the
 * status helpers turn a board reply into a skip, one delayed resend, or a failure. On success the
 * displayed schedule is reported through ScheduleMirror, and the status callback field is set only
 * while a transfer runs.
 */
using System.Text;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Services.Preview;
using DalnoDex.Desktop.ViewModels;
using DibdProtocol.Image;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using DibdProtocol.Transport;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// 스케줄 Tab의 "전광판에 전송" — 활성 항목(파일/문구 marker)을 전광판으로 전송.
/// 순서:
///   1. 화면 설정(ANI 포함 시 영상 설정) → Display STOP
///   2. 페이지 문구 marker가 있으면 페이지문구 메모리 초기화 + 0x95 페이지 문구
///   3. 스케줄 목록(블록 분할) + BGP 모드의 0x96 정보문구
///   4. ANI 블록 → DAT 블록 (블록당 1024B)
///   5. Display START
/// </summary>
public partial class ScheduleTransferService
{
    /// <summary>
    /// Injected services are kept for the object's lifetime. Settings are re-read from
    /// _settingService.Current at each method call, so a changed display size or timeout applies to
    /// the next transfer.
    /// </summary>
    private readonly MessageService _messageService;
    private readonly SettingService _settingService;
    private readonly LogService _logService;
    private readonly ConnectionService _connectionService;
    private readonly DalnoDex.Desktop.Services.Transfer.TransferSessionService _sessionService;

    // Protocol constants
    private const int BLOCK_SIZE = 1024;            // 이미지/ANI 블록 크기
    private const int FILENAME_SIZE = 70;           // 파일명 slot (UTF-16LE)
    private const int META_SIZE = 9;               // DAT 블록 메타 크기
    private const int ANI_META_SIZE = 13;          // ANI 블록 메타 크기
    private const int SCHED_HEADER_SIZE = 16;      // 스케줄 헤더 크기
    private const int MSR_CNT = 15;               // Main Scroll Region byte 수
    private const int DSR_CNT = 10;               // Division Scroll Region byte 수
    private const int SPARE_CNT = 9;              // 향후 확장 예비 필드
    private const int FN_CNT = 70;                // 파일명 slot byte 수
    private const int SCHED_ENTRY_SIZE = MSR_CNT + DSR_CNT + SPARE_CNT + FN_CNT; // 34 + 70 = 104
    /// <summary>
    /// Each element stands for one attempt, so a content block is tried at most three times. After
    /// the first and second failures the loop waits about 500 and 1000 ms plus jitter. A failure on
    /// the last attempt throws instead of waiting.
    /// </summary>
    private static readonly int[] ContentBlockRetryDelaysMs = [500, 1000, 2000];
    /// <summary>
    /// Wait used before the single resend when the board answers 0x80. It goes through
    /// StatusRetryDelayHook, so the real pause depends on that hook.
    /// </summary>
    private static readonly TimeSpan LegacyStoreSwitchRetryDelay = TimeSpan.FromSeconds(20);

    /// <summary>0x95 페이지 문구 전송용 — 페이지 번호로 시뮬 탭의 슬롯 설정을 돌려주는 getter.</summary>
    public Func<int, SimulatorViewModel.SlotSettings[]>? PageSlotsProvider { get; set; }

    /// <summary>0x96 정보문구 전송용 getter — 섹션 번호로 InfoTextSection 데이터를 돌려준다.</summary>
    public Func<int, InfoTextSectionData>? InfoSectionProvider { get; set; }

    /// <summary>전송이 성공했을 때 전광판에 표시되는 스케줄 스냅샷을 알리는 콜백. 실패·취소 시에는 호출하지 않는다.</summary>
    public Action<LiveOutputScheduleSnapshot>? ScheduleMirror { get; set; }

    /// <summary>재시도 대기 같은 상태 문구를 호출부로 올려보낸다. 전송 끝나면 null로.</summary>
    private Action<string>? _statusNotify;

    /// <summary>실패 시 사람에게 보여줄 한 줄 원인.</summary>
    public string? LastFailureReason { get; private set; }

    /// <summary>상태 재시도 대기 함수.</summary>
    internal Func<TimeSpan, CancellationToken, Task> StatusRetryDelayHook { get; set; } = Task.Delay;

    /// <summary>0x5B 응답 상태 바이트 — 0x00=정상. 0x10/0x20은 해당 명령만 건너뛰고, 0x80은 1회 재시도, 그 외는 전송 실패.</summary>
    private const byte LEGACY_STATUS_OK = 0x00;
    /// <summary>
    /// With 0x10 and 0x20 the transfer goes on without that command. 0x40 only has a text in
    /// DescribeLegacyStatus and fails like any other unlisted status.
    /// </summary>
    private const byte LEGACY_STATUS_NO_COMMAND = 0x10;
    private const byte LEGACY_STATUS_NO_FUNCTION = 0x20;
    private const byte LEGACY_STATUS_OTHER_ERROR = 0x80;

    public ScheduleTransferService(
        MessageService messageService, SettingService settingService, LogService logService, ConnectionService connectionService,
        DalnoDex.Desktop.Services.Transfer.TransferSessionService sessionService)
    {
        _messageService = messageService;
        _settingService = settingService;
        _logService = logService;
        _connectionService = connectionService;
        _sessionService = sessionService;
    }

    /// <summary>경로 확장자로 ANI 여부 판정.</summary>
    private static bool IsAniFile(string? path) =>
        !string.IsNullOrEmpty(path) && Path.GetExtension(path).Equals(".ani", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 내용물 경로 보정: 경로에 파일이 없으면 파일명만으로 확장자에 맞는 영상/이미지 폴더에서 찾는다.
    /// 찾지 못하면 원래 경로를 돌려준다.
    /// </summary>
    private static string ResolveContentPath(string? fileName)
    {
        // Null or empty input yields an empty string, which callers treat as no file because
        // File.Exists is then false.
        if (string.IsNullOrEmpty(fileName)) return "";
        // An existing path is used as given. Only a missing one triggers the folder lookup.
        if (File.Exists(fileName)) return fileName;
        var name = Path.GetFileName(fileName);
        // A path ending in a separator has no file-name part, so there is nothing to look up and
        // the original text comes back.
        if (string.IsNullOrEmpty(name)) return fileName;
        // The extension picks the folder: .ani and .gif go to the video folder, everything else to
        // the image folder. For example, a missing path ending in intro.gif is tried as intro.gif
        // inside VideoDir.
        var fallback = Path.Combine(
            name.EndsWith(".ani", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                ? DalnoDex.Desktop.Helpers.AppPaths.VideoDir
                : DalnoDex.Desktop.Helpers.AppPaths.ImageDir,
            name);
        // When the fallback is also missing, the original path is returned. The caller's own
        // File.Exists check then reports it under its original name.
        return File.Exists(fallback) ? fallback : fileName;
    }

    /// <summary>
    /// 전송 전 유효성: 참조 파일을 찾을 수 없는 항목 목록 반환.
    /// </summary>
    public List<string> ValidateFilesExist(IReadOnlyList<ScheduleEntryItem> entries)
    {
        // Entries with an empty FileName are never reported, even when they are not markers. Only
        // a non-empty name that resolves to no file counts as missing.
        var missing = new List<string>();
        foreach (var e in entries)
        {
            // 특수 entry (정보문구 FileType=1 / 페이지 문구 FileType=2)는 파일 없이 marker만 보냄 — 검증 제외
            if (e.FileType == 1 || e.FileType == 2) continue;
            if (!string.IsNullOrEmpty(e.FileName))
            {
                // Uses the same folder fallback as SendAllAsync, so a file found here is also
                // found at send time.
                var resolved = ResolveContentPath(e.FileName);
                if (string.IsNullOrEmpty(resolved) || !File.Exists(resolved))
                    missing.Add($"#{e.Index} {Path.GetFileName(e.FileName)}");
            }
        }
        return missing;
    }

    /// <summary>
    /// dat 파일의 실제 해상도 vs 디스플레이 해상도 체크.
    /// 초과 항목 목록 반환 (빈 리스트 = 모두 OK).
    /// </summary>
    public List<string> ValidateFileSizes(IReadOnlyList<ScheduleEntryItem> entries)
    {
        // Display size in pixels comes from the module counts at 16 pixels per module. For
        // example, 8 columns by 2 rows gives a 128×32 limit.
        var displayW = _settingService.Current.DisplayColumnSize * 16;
        var displayH = _settingService.Current.DisplayRowSize * 16;
        var oversized = new List<string>();

        foreach (var e in entries)
        {
            var path = e.FileName ?? "";
            // Only the stored path is checked here, with no folder fallback. Markers and missing
            // files are passed over, so this list covers size only.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
            // Any exception while opening or reading skips the entry, so one unreadable file does
            // not stop the check of the rest.
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                var h = new byte[8];
                // Files shorter than 8 bytes, or without the 0x01 0xFD lead bytes, are not judged
                // at all.
                if (fs.Read(h, 0, 8) != 8) continue;
                // DAT 구조: 01 FD LRC strLen(2) wc(2) ...
                if (h[0] != 0x01 || h[1] != 0xFD) continue;
                // Width and height are little-endian 16-bit values at bytes 4-5 and 6-7. For
                // example, bytes 40 01 at positions 4-5 read as 0x0140 = 320.
                var strLen = h[4] | (h[5] << 8);
                var wc = h[6] | (h[7] << 8);
                // Exceeding either dimension reports the entry. A 320×32 file on a 256×32 display
                // is listed with both sizes in the text.
                if (strLen > displayW || wc > displayH)
                {
                    var name = Path.GetFileName(path);
                    oversized.Add($"#{e.Index} {name}: {strLen}×{wc} (전광판: {displayW}×{displayH})");
                }
            }
            catch { }
        }
        return oversized;
    }

    /// <summary>
    /// 스케줄 payload(16B 헤더 + N×104B entry) 조립 — entry별 효과/속도/유지 값은 getEntry로 받는다.
    /// </summary>
    private byte[] BuildLegacySchedulePayload(
        int entryCount, int totalImageBlocks, int[] fileBlockStarts,
        List<(string Name, byte[] Data)> fileDataList,
        Func<int, (int MemEffect, int Speed, int HoldTime, int BgImageNo, int LmEffect, int DEnterEff, int DExitEff, (int BFormKind, int Division, int SlSpeed2, int SlHold2))> getEntry)
    {
        // Size is 16 bytes plus 104 per entry, so three entries give 328 bytes. Bytes never
        // written stay zero, which covers header bytes 2-5 and 10, byte 9 of each entry, and the
        // DSR half when no split effect is set.
        var payload = new byte[SCHED_HEADER_SIZE + entryCount * SCHED_ENTRY_SIZE];
        payload[0] = 0x01;
        payload[1] = 0x00;
        payload[6] = (byte)(totalImageBlocks & 0xFF);
        payload[7] = (byte)((totalImageBlocks >> 8) & 0xFF);
        payload[8] = (byte)((totalImageBlocks >> 16) & 0xFF);
        payload[9] = (byte)((totalImageBlocks >> 24) & 0xFF);
        // The entry count is stored in one byte, so only its low 8 bits reach the board.
        payload[11] = (byte)entryCount;
        payload[12] = 0x07;

        for (var i = 0; i < entryCount; i++)
        {
            // getEntry returns protocol values that are already converted. In BuildSchedule99 the
            // nested split speed and hold slots carry converted option values, not option indexes.
            var (memEffect, speed, hold, bgImg, lmEff, dEnterEff, dExitEff, (bFormKind, isDivision, slSpeed2, slHold2)) = getEntry(i);
            var off = SCHED_HEADER_SIZE + i * SCHED_ENTRY_SIZE;
            var startBlock = fileBlockStarts[i];

            // Defaults apply when a value is not usable: enter effect 0 becomes 1, a speed of 0 or
            // less becomes 30, and a negative hold becomes 4. Since mem is at least 1 after this,
            // dataKind comes out as 4.
            var mem = memEffect > 0 ? memEffect : 1;
            speed = speed > 0 ? speed : 30;
            hold = hold >= 0 ? hold : 4;
            var dataKind = (byte)(mem > 0 ? 4 : 0);
            _logService.Debug($"  스케줄[{i}] EMEffect=0x{mem:X2} LMEffect=0x{lmEff:X2} EDEffect=0x{dEnterEff:X2} LDEffect=0x{dExitEff:X2} DataKind=0x{dataKind:X2} Speed={speed} Hold={hold} BgImg={bgImg} BForm={bFormKind} Div={isDivision}");

            // Entry layout: bytes 0-3 hold the start block (u32 LE), 4 the division flag, 5 the
            // data kind, 6 the screen number (the entry index), and 7 the background image. Byte 8
            // holds the enter effect, 10 the exit effect, 11-13 the speed written three times, and
            // 14 the hold.
            payload[off + 0] = (byte)(startBlock & 0xFF);
            payload[off + 1] = (byte)((startBlock >> 8) & 0xFF);
            payload[off + 2] = (byte)((startBlock >> 16) & 0xFF);
            payload[off + 3] = (byte)((startBlock >> 24) & 0xFF);
            payload[off + 4] = (byte)isDivision;
            payload[off + 5] = dataKind;
            payload[off + 6] = (byte)i;
            payload[off + 7] = (byte)bgImg;
            payload[off + 8] = (byte)mem;
            payload[off + 10] = (byte)lmEff;
            payload[off + 11] = (byte)speed;
            payload[off + 12] = (byte)speed;
            // ANI_META_SIZE equals 13, so this line writes entry byte 13, the third copy of the
            // speed.
            payload[off + ANI_META_SIZE] = (byte)speed;
            payload[off + 14] = (byte)hold;

            // 분할 효과가 있을 때만 DSR 쪽(ED/LD/Speed/Hold) 채움
            if (dEnterEff > 0 || dExitEff > 0)
            {
                // The DSR half starts at byte 15 (MSR_CNT) and repeats the data kind there. Bytes
                // 18 and 20 hold the split enter and exit effects, 21-23 the split speed three
                // times, and 24 the split hold.
                payload[off + MSR_CNT] = dataKind;
                payload[off + 18] = (byte)dEnterEff;
                payload[off + 20] = (byte)dExitEff;
                payload[off + 21] = (byte)slSpeed2;
                payload[off + 22] = (byte)slSpeed2;
                payload[off + 23] = (byte)slSpeed2;
                payload[off + 24] = (byte)slHold2;
            }

            // The file name goes at byte 34 (15+10+9) as UTF-16LE and is cut at 70 bytes, which is
            // 35 UTF-16 units. A shorter name leaves the rest of the slot zero.
            var nameBytes = Encoding.Unicode.GetBytes(fileDataList[i].Name);
            Array.Copy(nameBytes, 0, payload, off + MSR_CNT + DSR_CNT + SPARE_CNT, Math.Min(nameBytes.Length, FILENAME_SIZE));
            _logService.Debug($"  [HEX] entry[{i}] msrCnt+dsrCnt: {BitConverter.ToString(payload, off, MSR_CNT + DSR_CNT)}");
        }
        return payload;
    }

    /// <summary>
    /// 전체 스케줄 패키지 전송 (DAT + ANI + 페이지/정보문구 marker).
    /// 화면 설정 → Display STOP → (페이지 문구 marker가 있으면) 0x4B 0x80 초기화 + 0x95 페이지 문구
    /// → 스케줄 목록 → (BGP 모드, 정보문구 marker가 있으면) 0x96 정보문구 → ANI 블록 → DAT 블록 → Display START.
    /// </summary>
    public async Task<bool> SendAllAsync(
        IReadOnlyList<ScheduleEntryItem> entries,
        Action<double, string>? progress = null,
        CancellationToken ct = default,
        TransferMode mode = TransferMode.Bgp,
        Action<string>? statusNotify = null)
    {
        // The mode only swaps command codes. Payload layouts are shared, apart from byte 3 of the
        // page payload and the info message, both handled further down.
        var scheduleCmd = mode == TransferMode.Bgp ? HexCommand.TransmitScheduleData : HexCommand.PlaScheduleData;
        var imageCmd = mode == TransferMode.Bgp ? HexCommand.ImageDataBlock : HexCommand.PlaImageDataBlock;
        var aniCmd = mode == TransferMode.Bgp ? HexCommand.VideoDataBlock : HexCommand.PlaVideoDataBlock;

        // Entries with neither a file name nor text are dropped first. From here on, index i
        // always refers to this filtered list, and the same i indexes fileDataList, the block
        // arrays and the schedule entries, so these lists must stay aligned.
        var enabled = entries.Where(e => !string.IsNullOrEmpty(e.FileName) || !string.IsNullOrEmpty(e.Text)).ToList();
        if (enabled.Count == 0)
        {
            _logService.Warn("전송할 항목이 없습니다");
            return false;
        }

        LastFailureReason = null;
        // The status handlers read this field. The finally block resets it to null, so calls made
        // outside a transfer report nothing.
        _statusNotify = statusNotify;

        var aniIndices = new List<int>();
        var datIndices = new List<int>();
        for (var i = 0; i < enabled.Count; i++)
        {
            // Only the .ani extension makes an item ANI. DAT files, .gif paths and markers whose
            // name is not .ani land in datIndices and count toward the DAT item count in header
            // byte 11.
            if (IsAniFile(enabled[i].FileName))
                aniIndices.Add(i);
            else
                datIndices.Add(i);
        }
        _logService.Info($"전송 시작: {enabled.Count}개 항목 (ANI:{aniIndices.Count} DAT:{datIndices.Count}), 모드: {mode} (0x{(byte)scheduleCmd:X2}/0x{(byte)imageCmd:X2})");

        // 파일 데이터 준비 — 특수 항목은 빈 데이터, 파일명 중복 시 _2, _3… 부여
        var fileDataList = new List<(string Name, byte[] Data)>();
        // Names are compared case-insensitively. Logo.dat, logo.dat and LOGO.dat become Logo.dat,
        // logo_2.dat and LOGO_3.dat, since LOGO_2.dat collides with logo_2.dat.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in enabled)
        {
            // Markers add an empty data array so their position in fileDataList still lines up
            // with enabled. They get zero blocks, and their schedule entry is written without a
            // file name.
            if (entry.FileType == 1 || entry.FileType == 2)
            {
                var kind = entry.FileType == 2 ? "페이지문구" : "정보문구";
                // The page number falls back to the entry's Index when no marker page is set. Info
                // markers use 0 here, which only feeds the log text.
                var markerPage = entry.FileType == 2 ? (entry.MarkerPageNumber > 0 ? entry.MarkerPageNumber : entry.Index) : 0;
                var markerLabel = entry.FileType != 2 ? kind : $"{kind} 페이지{markerPage}";
                fileDataList.Add(($"{kind}_{entry.Index}", Array.Empty<byte>()));
                _logService.Info($"  [{entry.Index}] {markerLabel} marker (BGP entry 등록, 데이터는 0x95/0x96으로 별도 전송)");
                continue;
            }

            // fileData stays null for a missing or unreadable file. The entry is still kept with
            // an empty array, so it gets zero blocks and its chunks are skipped instead of failing
            // the transfer.
            byte[]? fileData = null;
            var resolvedPath = ResolveContentPath(entry.FileName);
            if (!string.IsNullOrEmpty(resolvedPath) && File.Exists(resolvedPath))
            {
                try
                {
                    fileData = File.ReadAllBytes(resolvedPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logService.Warn($"  [{entry.Index}] 파일 읽기 실패: \"{resolvedPath}\" — {ex.Message}");
                }
                if (fileData != null)
                {
                    _logService.Info($"  [{entry.Index}] \"{Path.GetFileName(resolvedPath)}\" = {fileData.Length}B{(IsAniFile(resolvedPath) ? " (ANI)" : "")}");
                    if (!IsAniFile(resolvedPath))
                    {
                        // 분할 형식: 항목 설정이 없으면 DAT 헤더 byte[41]에서 읽음
                        var bFormKind = entry.BFormKind;
                        // The split kind comes from the entry first. It is read from DAT byte 41
                        // only when the entry says 0 and the file is long enough to have that
                        // byte.
                        if (bFormKind == 0 && fileData.Length > 41)
                            bFormKind = fileData[41];
                        // Conversion runs only when a split kind is known and the file has bytes
                        // past the fixed header.
                        if (bFormKind > 0 && fileData.Length > LegacyDatHeader.HeaderSize)
                        {
                            // A kind read from the file is written back to the entry, so
                            // ConvertToSplitDat and BuildCombinedSchedulePayload see the same
                            // BFormKind. A nonzero entry value is never overwritten.
                            if (entry.BFormKind == 0)
                                entry.BFormKind = bFormKind;
                            fileData = ConvertToSplitDat(fileData, entry, _settingService.Current.BitsPerPixel);
                            _logService.Info($"  [{entry.Index}] 분할 DAT 변환: {fileData.Length}B (BForm={bFormKind})");
                        }
                    }
                }
            }
            else
            {
                _logService.Warn($"  [{entry.Index}] 파일 없음: \"{resolvedPath}\"");
            }

            // Entries without a resolvable path are named after their index, such as entry_4.dat.
            // This name goes into the schedule entry and into the first chunk of the file.
            var candidateName = string.IsNullOrEmpty(resolvedPath) ? $"entry_{entry.Index}.dat" : Path.GetFileName(resolvedPath);
            var name = candidateName;
            // Add fails only for a name already taken. The loop then tries stem_2, stem_3 and so
            // on until one is free, keeping the extension.
            if (!usedNames.Add(name))
            {
                var stem = Path.GetFileNameWithoutExtension(candidateName);
                var extension = Path.GetExtension(candidateName);
                var counter = 2;
                do { name = $"{stem}_{counter++}{extension}"; }
                while (!usedNames.Add(name));
            }
            fileDataList.Add((name, fileData ?? Array.Empty<byte>()));
        }

        // 블록 계산 — ANI와 DAT는 각자 0부터 블록 번호를 매김
        var totalAniBlocks = 0;
        // Each kind counts its own blocks from 0. For entries [DAT 3 blocks, ANI 2 blocks, marker,
        // DAT 1 block], the starts are 0, 0, 3, 3 and the totals are 2 ANI and 4 DAT blocks. A
        // marker takes the current DAT counter as its start and adds no blocks.
        var totalImageBlocks = 0;
        var fileBlockCounts = new int[enabled.Count];
        var fileBlockStarts = new int[enabled.Count];
        for (var i = 0; i < enabled.Count; i++)
        {
            var len = fileDataList[i].Data.Length;
            // Ceiling division: 2500 bytes give (2500+1023)/1024 = 3 blocks, the last holding 452
            // bytes. An empty array gives 0 blocks.
            fileBlockCounts[i] = len > 0 ? (len + BLOCK_SIZE - 1) / BLOCK_SIZE : 0;
            if (aniIndices.Contains(i))
            {
                fileBlockStarts[i] = totalAniBlocks;
                totalAniBlocks += fileBlockCounts[i];
            }
            else
            {
                fileBlockStarts[i] = totalImageBlocks;
                totalImageBlocks += fileBlockCounts[i];
            }
        }
        _logService.Info($"블록: ANI={totalAniBlocks}, DAT={totalImageBlocks}");

        // There is one step each for Display STOP, the schedule list, every block and Display
        // START. So 3 ANI and 5 DAT blocks give 2+3+5+1 = 11 steps, and with no blocks the bar
        // still has 3 steps.
        var totalSteps = 2 + totalAniBlocks + totalImageBlocks + 1;
        var step = 0;
        // Tick advances before reporting, so its message marks a finished step. The progress calls
        // without Tick announce what starts next at the current fraction.
        void Tick(string msg) { step++; progress?.Invoke((double)step / totalSteps, msg); }

        var settings = _settingService.Current;
        // ResponseLatencyMs becomes the reply timeout passed to every send in this transfer.
        var ackTimeout = TimeSpan.FromMilliseconds(settings.ResponseLatencyMs);

        // The session is disposed when the method leaves by any path, after the finally block
        // below has run.
        await using var session = _sessionService.CreateSession();
        try
        {
            await session.BeginAsync(ct);
            _logService.Info($"스케줄 세션 열림 ({settings.ConnectType})");

            // Any ANI item switches the first command to the ANI display configuration with a
            // fixed parameter set; otherwise the configuration is built from settings. Both are
            // sent with expectStatusAck false and detectSwitchNak true, and only the ANI one
            // passes residualNakIsFatal false.
            if (aniIndices.Count > 0)
            {
                await SendOnSession(session, HexCommand.AniDisplayConfig, [0xF1, 0x08, 0x02, 0x48, 0x4E, 0x00], ackTimeout, ct,
                    expectStatusAck: false, detectSwitchNak: true, residualNakIsFatal: false);
            }
            else
            {
                // A BitsPerPixel setting of 0 maps to 2, a setting of 2 maps to 8, and any other
                // value to 3. Row and column counts follow as single bytes.
                var displayParam = (byte)(settings.BitsPerPixel switch { 0 => 2, 2 => 8, _ => 3 });
                await SendOnSession(session, HexCommand.DisplayConfig,
                    [displayParam, (byte)settings.DisplayRowSize, (byte)settings.DisplayColumnSize, 0x00, 0x00, 0xF1], ackTimeout, ct,
                    expectStatusAck: false, detectSwitchNak: true);
            }

            progress?.Invoke(0, "Display STOP...");
            // Display STOP comes before every data write. The matching START is sent only after
            // the last block, so the display stays stopped if the transfer ends in between.
            await SendOnSession(session, HexCommand.DisplayControl, [0x02], ackTimeout, ct);
            Tick("Display STOP");

            // 페이지 문구 — marker가 있으면 메모리 초기화 후 페이지별 섹션(최대 3개) 전송
            var pageEntries = enabled.Where(e => e.FileType == 2).ToList();
            // Page memory is initialised once, and only when at least one page marker exists,
            // before any 0x95 packet.
            if (pageEntries.Count > 0)
            {
                _logService.Info($"페이지문구 메모리 초기화 (0x4B 0x80) — 페이지 marker {pageEntries.Count}개");
                await SendOnSession(session, HexCommand.MemoryInitialize, [0x80], ackTimeout, ct);

                foreach (var pageEntry in pageEntries)
                {
                    ct.ThrowIfCancellationRequested();
                    var pageNumber = pageEntry.MarkerPageNumber > 0 ? pageEntry.MarkerPageNumber : pageEntry.Index;
                    // Without a provider, each page is skipped with a warning. The marker entries
                    // still go into the schedule list.
                    if (PageSlotsProvider == null)
                    {
                        _logService.Warn($"  페이지{pageNumber}: PageSlotsProvider 미설정 — 0x95 전송 skip");
                        continue;
                    }

                    var slots = PageSlotsProvider(pageNumber);
                    var sentCount = 0;
                    // The provider's array must hold at least three slots, indexed 0-2 as
                    // sections. A slot is skipped when it is null, when its RepeatKey is "Off", or
                    // when it has no text.
                    for (var section = 0; section < 3; section++)
                    {
                        var slot = slots[section];
                        if (slot == null || slot.RepeatKey == "Off" || string.IsNullOrEmpty(slot.MessageText))
                            continue;

                        var pagePayload = DalnoDex.Desktop.Helpers.PageMessagePayloadBuilder.Build(slot, pageNumber, section);
                        // In BGP mode, byte 3 of the built payload is zeroed before sending, while
                        // PLA sends the builder's value. Payloads of three bytes or fewer go out
                        // as built.
                        if (mode == TransferMode.Bgp && pagePayload.Length > 3)
                            pagePayload[3] = 0;
                        await SendOnSession(session, HexCommand.PageMessage, pagePayload, ackTimeout, ct);
                        _logService.Debug($"  0x95 page{pageNumber}-sec{section} ({pagePayload.Length}B): {BitConverter.ToString(pagePayload)}");
                        _logService.Info($"  Page Message 페이지{pageNumber}-섹션{section} 전송 ({pagePayload.Length}B): \"{slot.MessageText}\"");
                        sentCount++;
                    }
                    // A page that sent no section only logs a warning, and the transfer carries
                    // on.
                    if (sentCount == 0)
                        _logService.Warn($"  페이지{pageNumber}: 시뮬 탭에 저장된 슬롯 없음 — 0x95 전송 skip (BGP entry는 등록됨)");
                }
            }

            var infoEntries = enabled.Where(e => e.FileType == 1).ToList();
            var hasInfo = infoEntries.Count > 0;

            progress?.Invoke((double)step / totalSteps, "스케줄 목록 전송...");
            // The schedule is built before any block is sent. The ANI and DAT loops below count
            // global block numbers in the same list order as fileBlockStarts, so each entry's
            // start block equals the global number in its file's first chunk.
            var schedPayload = BuildCombinedSchedulePayload(enabled, totalAniBlocks, totalImageBlocks, fileBlockStarts, fileDataList, aniIndices, datIndices);
            _logService.Debug($"스케줄 페이로드 ({schedPayload.Length}B) header+entries: {BitConverter.ToString(schedPayload, 0, Math.Min(140, schedPayload.Length))}");
            // The payload is split into numbered pieces by SplitScheduleIntoBlocks and sent piece
            // by piece.
            await SendScheduleBlocksAsync(session, scheduleCmd, schedPayload, ackTimeout, ct);
            Tick("스케줄 목록 완료");

            // 정보문구(0x96)는 BGP 전용
            if (hasInfo && mode == TransferMode.Bgp)
            {
                // A single 0x96 packet carries all info data, however many info markers exist.
                // Without a provider only a warning is logged, and the markers stay in the
                // schedule.
                if (InfoSectionProvider != null)
                {
                    var infoPayload = DalnoDex.Desktop.Helpers.InfoMessagePayloadBuilder.Build(InfoSectionProvider);
                    await SendOnSession(session, HexCommand.InfoMessage, infoPayload, ackTimeout, ct);
                    _logService.Debug($"  0x96 정보문구 ({infoPayload.Length}B): {BitConverter.ToString(infoPayload, 0, Math.Min(60, infoPayload.Length))}");
                    _logService.Info($"  정보문구 데이터 전송 완료 ({infoPayload.Length}B, marker {infoEntries.Count}개 / 3섹션)");
                }
                else
                {
                    _logService.Warn($"정보문구 marker {infoEntries.Count}개 있지만 InfoSectionProvider 미주입 — 0x96 전송 skip");
                }
            }
            else if (hasInfo)
            {
                _logService.Debug($"정보문구 marker {infoEntries.Count}개 — PLA mode라 0x96 전송 skip (BGP 전용)");
            }

            // ANI 블록
            var aniGlobalBlock = 0;
            // aniGlobalBlock runs across all ANI files in list order. The fileSeqNo passed to each
            // chunk is the entry's index in enabled, not its position among ANI files.
            foreach (var aniIdx in aniIndices)
            {
                ct.ThrowIfCancellationRequested();
                var (fileName, rawData) = fileDataList[aniIdx];
                // Empty data means the file was missing or unreadable. It contributed 0 blocks, so
                // skipping it keeps the global numbering intact.
                if (rawData.Length == 0) continue;
                var blockCount = fileBlockCounts[aniIdx];

                for (var bi = 0; bi < blockCount; bi++)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Invoke((double)step / totalSteps, $"ANI [{fileName}] 블록 {bi + 1}/{blockCount}");

                    var blockData = BuildAniChunk93(aniGlobalBlock, blockCount, bi, aniIdx, fileName, rawData, isFirstChunk: bi == 0);
                    // Only the first block of each ANI file is dumped, to
                    // Data/_debug_video_block0.bin under the application folder, and each file
                    // overwrites the previous dump. Errors while writing it are swallowed, so the
                    // dump has no effect on the transfer.
                    if (bi == 0)
                    {
                        var dumpSettings = _settingService.Current;
                        // The dump holds the full framed packet, addressed with the RS-485 address
                        // when that connection is set, otherwise 0x00.
                        var hexDump = PacketBuilder.BuildHex(dumpSettings.IsRs485 ? (byte)dumpSettings.Rs485AddrNum : (byte)0x00, aniCmd, blockData);
                        try
                        {
                            var dumpDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                            Directory.CreateDirectory(dumpDir);
                            File.WriteAllBytes(Path.Combine(dumpDir, "_debug_video_block0.bin"), hexDump);
                            _logService.Debug($"첫 비디오 블록 덤프: {hexDump.Length}B, CMD=0x{(byte)aniCmd:X2}");
                            _logService.Debug("meta(13B): " + BitConverter.ToString(blockData, 0, ANI_META_SIZE));
                            // The 32 bytes right after the 70-byte name slot are the first bytes
                            // of file data in this chunk.
                            _logService.Debug("FCH(32B @ data+70): " + BitConverter.ToString(blockData, ANI_META_SIZE + FILENAME_SIZE, 32));
                        }
                        catch { }
                    }
                    // Block numbers passed for messages are 1-based. The wrapper retries transport
                    // errors and raises ContentBlockTransferFailedException after the last
                    // attempt.
                    await SendContentBlockOnSession(session, aniCmd, blockData, ackTimeout, ct, $"ANI [{fileName}]", aniGlobalBlock + 1, totalAniBlocks);
                    aniGlobalBlock++;
                    Tick($"ANI 블록 {aniGlobalBlock}/{totalAniBlocks}");
                }
            }

            // DAT 블록
            var datGlobalBlock = 0;
            // Same pattern as the ANI loop, with its own counter from 0 that matches the DAT start
            // numbers in the schedule.
            foreach (var datIdx in datIndices)
            {
                ct.ThrowIfCancellationRequested();
                var (fileName, rawData) = fileDataList[datIdx];
                if (rawData.Length == 0) continue;
                var blockCount = fileBlockCounts[datIdx];

                for (var bi = 0; bi < blockCount; bi++)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Invoke((double)step / totalSteps, $"DAT [{fileName}] 블록 {bi + 1}/{blockCount}");

                    var blockData = BuildImageChunk9A(datGlobalBlock, blockCount, bi, datIdx, fileName, rawData, isFirstChunk: bi == 0);
                    await SendContentBlockOnSession(session, imageCmd, blockData, ackTimeout, ct, $"DAT [{fileName}]", datGlobalBlock + 1, totalImageBlocks);
                    datGlobalBlock++;
                    Tick($"DAT 블록 {datGlobalBlock}/{totalImageBlocks}");
                }
            }

            progress?.Invoke((double)step / totalSteps, "Display START...");
            // Display START is the last command. Only after it succeeds is the mirror notified and
            // true returned.
            await SendOnSession(session, HexCommand.DisplayControl, [0x01], ackTimeout, ct);
            Tick("전송 완료");

            _logService.Info($"스케줄 전송 완료: {enabled.Count}개 항목 (ANI:{totalAniBlocks}+DAT:{totalImageBlocks}블록)");
            // Errors inside the notification are logged there and never change the returned
            // result.
            NotifyScheduleMirror(mode, enabled, fileDataList, aniIndices);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged and rethrown, so callers see an OperationCanceledException
            // rather than false, and LastFailureReason stays null.
            _logService.Warn("전송 취소됨");
            throw;
        }
        catch (ContentBlockTransferFailedException)
        {
            // The wrapper already logged the block failure in detail, so the reason shown is a
            // fixed pointer to the log.
            LastFailureReason = "콘텐츠 블록 전송 실패 — 로그를 확인하세요";
            return false;
        }
        catch (Exception ex)
        {
            _logService.Error("전송 실패: " + ex.Message);
            // Every other exception, a LegacyStatusRejectedException included, returns false and
            // keeps its message as the reason.
            LastFailureReason = ex.Message;
            return false;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so no later status text reaches
            // this transfer's caller.
            _statusNotify = null;
            _logService.Info("스케줄 세션 종료");
        }
    }

    /// <summary>전송 성공 후 전광판에 표시될 스케줄 스냅샷을 ScheduleMirror로 알린다. 실패해도 전송 결과에는 영향 없음.</summary>
    private void NotifyScheduleMirror(TransferMode mode, List<ScheduleEntryItem> enabled, List<(string Name, byte[] Data)> fileDataList, List<int> aniIndices)
    {
        // With no subscriber, no snapshot is built.
        if (ScheduleMirror == null) return;
        try
        {
            var mirrorEntries = new List<LiveOutputScheduleEntry>(enabled.Count);
            for (var i = 0; i < enabled.Count; i++)
            {
                var e = enabled[i];
                // The values follow the defaults the schedule payload writes: info markers
                // 1/1/30/4, ANI entries 1/1/0/0, and page markers and DAT items from their effect
                // and option settings. A page marker never takes the ANI branch, because FileType
                // 2 is excluded there.
                var isAni = aniIndices.Contains(i);
                byte enterEffect, exitEffect, speed, hold;
                if (e.FileType == 1)
                {
                    enterEffect = 1;
                    exitEffect = 1;
                    speed = 30;
                    hold = 4;
                }
                else if (e.FileType != 2 && isAni)
                {
                    enterEffect = 1;
                    exitEffect = 1;
                    speed = 0;
                    hold = 0;
                }
                else
                {
                    var mem = EditorData.EffectToHexByte(e.MainEnterEffect, e.MainEnterDirection);
                    var lmEff = e.MainExitEffect >= 0 ? EditorData.EffectToHexByte(e.MainExitEffect, e.MainExitDirection) : 0;
                    // Option indexes are clamped into table range, so a Speed of -1 reads the
                    // first option and a value past the end reads the last.
                    var speedValue = EditorData.SpeedOptions[Math.Clamp(e.Speed, 0, EditorData.SpeedOptions.Length - 1)].ProtocolValue;
                    var holdValue = EditorData.HoldTimeOptions[Math.Clamp(e.HoldTime, 0, EditorData.HoldTimeOptions.Length - 1)].ProtocolValue;
                    // An enter effect of 0 becomes 1. On the next line, an exit effect of 0 or
                    // less becomes 1 only for page markers, while DAT items keep 0, as in their
                    // schedule entry.
                    enterEffect = (byte)(mem > 0 ? mem : 1);
                    // 페이지 문구는 퇴장 효과도 기본값 1, DAT는 그대로
                    exitEffect = (byte)(e.FileType == 2 && lmEff <= 0 ? 1 : lmEff);
                    speed = (byte)(speedValue > 0 ? speedValue : 30);
                    hold = (byte)(holdValue >= 0 ? holdValue : 4);
                }
                // Page markers carry their page number (or Index), and all other entries carry 0.
                // Screen numbers in the snapshot are 1-based, while schedule entries use the
                // 0-based index.
                var pageNumber = e.FileType == 2 ? (e.MarkerPageNumber > 0 ? e.MarkerPageNumber : e.Index) : 0;
                mirrorEntries.Add(new LiveOutputScheduleEntry(i + 1, e.FileType, isAni, fileDataList[i].Data,
                    enterEffect, exitEffect, speed, hold, pageNumber, fileDataList[i].Name));
            }
            // The snapshot flags PLA mode and carries each file's bytes as sent, including any
            // split DAT output.
            ScheduleMirror(new LiveOutputScheduleSnapshot(mode == TransferMode.Pla, mirrorEntries));
        }
        catch (Exception ex)
        {
            _logService.Warn("전광판 화면 갱신 실패 (전송 결과에는 영향 없음): " + ex.Message);
        }
    }

    /// <summary>
    /// 콘텐츠 블록 재시도 소진 시 던지는 내부 예외 — 호출부에서 블록 전송 실패로 번역된다.
    /// </summary>
    private sealed class ContentBlockTransferFailedException(string message, Exception innerException) : Exception(message, innerException);

    /// <summary>0x5B 응답의 status 바이트가 보드의 거부로 해석될 때 던지는 예외.</summary>
    internal sealed class LegacyStatusRejectedException(string message) : Exception(message);

    /// <summary>
    /// 콘텐츠 블록 하나 전송 — 타임아웃/IO/소켓 오류 시 지연(지터 포함) 후 최대 3회까지 시도.
    /// </summary>
    private async Task SendContentBlockOnSession(DalnoDex.Desktop.Services.Transfer.ITransferSession session, HexCommand cmd, byte[] data, TimeSpan timeout, CancellationToken ct, string label, int blockNumber, int totalBlocks)
    {
        // Attempts run with retry from 0 to 2. The heartbeat message gets the attempt number and
        // total only on retries (2 of 3, 3 of 3), and null on the first try.
        var settings = _settingService.Current;
        for (var retry = 0; retry < ContentBlockRetryDelaysMs.Length; retry++)
            try
            {
                // Only TimeoutException, IOException and SocketException are caught below. Any
                // other exception, such as a rejected status, leaves on its first occurrence
                // without a retry.
                await SendOnSession(session, cmd, data, timeout, ct, elapsedSeconds => DalnoDex.Desktop.Services.Transfer.TransferHeartbeat.BuildBlockWaitMessage(label, settings.ConnectType, blockNumber, totalBlocks, elapsedSeconds, retry > 0 ? retry + 1 : null, retry > 0 ? ContentBlockRetryDelaysMs.Length : null));
                return;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or System.Net.Sockets.SocketException)
            {
                // On the last attempt the error is logged, and the original exception is wrapped
                // so SendAllAsync can tell a block failure from other errors.
                if (retry >= ContentBlockRetryDelaysMs.Length - 1)
                {
                    var failureMessage = DalnoDex.Desktop.Services.Transfer.TransferHeartbeat.BuildBlockFailureMessage(label, settings.ConnectType, blockNumber, totalBlocks, ContentBlockRetryDelaysMs.Length);
                    _logService.Error($"{failureMessage}: {ex.Message}");
                    throw new ContentBlockTransferFailedException(failureMessage, ex);
                }

                // For example, after the first failure the wait is 500 ms ±50, and after the
                // second it is 1000 ms ±50. Cancelling during the wait ends the transfer.
                var delay = ContentBlockRetryDelayWithJitter(retry);
                var retryMessage = DalnoDex.Desktop.Services.Transfer.TransferHeartbeat.BuildBlockWaitMessage(label, settings.ConnectType, blockNumber, totalBlocks, 0, retry + 1, ContentBlockRetryDelaysMs.Length);
                _logService.Warn($"{retryMessage}: {ex.Message}");
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
    }

    private static int ContentBlockRetryDelayWithJitter(int attemptIndex)
    {
        // The index is clamped to the last element, so any attempt beyond the table uses 2000 ms
        // as its base.
        var baseDelay = ContentBlockRetryDelaysMs[Math.Min(attemptIndex, ContentBlockRetryDelaysMs.Length - 1)];
        // Random.Shared.Next(-50, 51) returns -50 to 50 inclusive, and the result never drops
        // below 50 ms.
        var jitter = Random.Shared.Next(-50, 51);
        return Math.Max(50, baseDelay + jitter);
    }

    /// <summary>응답을 읽을 수 없으면 null, 아니면 데이터 첫 바이트(status)를 돌려준다.</summary>
    private static byte? TryReadLegacyStatus(byte[] response)
    {
        // A null parse result and a packet with no data both count as unreadable, which
        // HandleLegacyStatusAsync treats like OK.
        var parsed = PacketParser.ParseHex(response);
        return parsed is not null && parsed.Data.Length >= 1 ? parsed.Data[0] : null;
    }

    /// <summary>비정상 status를 사람이 읽을 수 있는 문구로 번역.</summary>
    internal static string DescribeLegacyStatus(byte status) => status switch
    {
        LEGACY_STATUS_NO_COMMAND => "보드가 인식하지 못하는 명령입니다.",
        LEGACY_STATUS_NO_FUNCTION => "보드가 지원하지 않는 기능입니다.",
        0x40 => "전송 데이터가 보드 허용 범위를 벗어났습니다.",
        LEGACY_STATUS_OTHER_ERROR => "보드가 요청을 처리하지 못했습니다.",
        _ => $"보드가 요청을 거부했습니다(0x{status:X2}).",
    };

    /// <summary>
    /// 데이터 응답이 1바이트 0x80(저장 방식 전환 중)이면 대기 후 1회 재전송.
    /// 재시도 후에도 0x80이면 residualNakIsFatal에 따라 건너뛰거나 전송 실패로 올린다.
    /// </summary>
    private async Task HandleSwitchNakOnDataResponseAsync(DalnoDex.Desktop.Services.Transfer.ITransferSession session, HexCommand cmd, byte[] packet, byte[] actualResponse, TimeSpan timeout, CancellationToken ct, string? failureMessage, bool residualNakIsFatal)
    {
        // Acts only when the reply's data is exactly one byte equal to 0x80. Any other reply,
        // including a longer one starting with 0x80, returns without waiting.
        if (!IsSingleByteSwitchNak(actualResponse)) return;

        var wait = LegacyStoreSwitchRetryDelay;
        var msg = $"전광판이 콘텐츠 저장 방식을 바꾸는 중입니다 — {wait.TotalSeconds:0}초 뒤 자동으로 다시 시도합니다. 취소하지 마세요.";
        _logService.Warn($"[{cmd}] 보드가 요청을 거부(status=0x80) — {msg}");
        // Status text goes to the caller before the 20-second wait and again before the resend, so
        // the pause is explained on screen.
        _statusNotify?.Invoke(msg);
        await StatusRetryDelayHook(wait, ct);
        _statusNotify?.Invoke("저장 방식 전환 완료 확인 중…");
        // The resend reuses the same framed packet with acknowledgement required and the original
        // timeout.
        var retryResponse = await session.SendRawAsync(packet, DalnoDex.Desktop.Services.Transfer.AckPolicy.Required, timeout, ct);
        // Any reply other than a single 0x80 counts as success here, even another status byte, and
        // this method does not inspect it further.
        if (!IsSingleByteSwitchNak(retryResponse))
        {
            _logService.Info($"[{cmd}] 재시도 성공 — 전송을 계속합니다.");
            _statusNotify?.Invoke("전송을 계속합니다…");
            return;
        }

        // When residualNakIsFatal is false, a second 0x80 passes with a warning. When it is true,
        // the method raises LegacyStatusRejectedException with the 0x80 text, prefixed by
        // failureMessage when one is given.
        if (!residualNakIsFatal)
        {
            _logService.Warn($"[{cmd}] 재시도 후에도 0x80 — 조회성 명령이라 건너뛰고 전송을 계속합니다.");
            return;
        }
        var reason = DescribeLegacyStatus(LEGACY_STATUS_OTHER_ERROR);
        var failMessage = failureMessage is null ? reason : $"{failureMessage}: {reason}";
        _logService.Warn($"[{cmd}] 전송 실패 — 재시도 후에도 보드가 거부 (status=0x80)");
        throw new LegacyStatusRejectedException(failMessage);
    }

    /// <summary>응답 데이터가 1바이트 0x80(OTHER_ERROR)인지.</summary>
    private static bool IsSingleByteSwitchNak(byte[] response)
    {
        var parsed = PacketParser.ParseHex(response);
        return parsed is { Data.Length: 1 } && parsed.Data[0] == LEGACY_STATUS_OTHER_ERROR;
    }

    /// <summary>
    /// 비정상 status별 처리 — 0x10/0x20은 그 명령만 건너뛰고, 0x80은 대기 후 1회 재시도, 그 외(또는 재시도 실패)는 전송 실패로 올린다.
    /// </summary>
    private async Task HandleLegacyStatusAsync(DalnoDex.Desktop.Services.Transfer.ITransferSession session, HexCommand cmd, byte[] packet, byte[] actualResponse, TimeSpan timeout, CancellationToken ct, string? failureMessage)
    {
        // An unreadable reply or status 0x00 means there is nothing to do.
        var status = TryReadLegacyStatus(actualResponse);
        if (status is null or LEGACY_STATUS_OK) return;

        string reason;
        // 0x10 and 0x20 only log a warning. The command counts as done, and the caller goes on to
        // the next one.
        if (status is LEGACY_STATUS_NO_COMMAND or LEGACY_STATUS_NO_FUNCTION)
        {
            _logService.Warn($"[{cmd}] 보드가 이 명령을 지원하지 않습니다(status=0x{status:X2}) — 이 명령만 건너뛰고 전송을 계속합니다.");
            return;
        }

        // OTHER_ERROR(0x80) — 저장 방식 전환 중일 수 있으니 대기 후 1회만 재시도
        if (status == LEGACY_STATUS_OTHER_ERROR)
        {
            // The resend's reply decides. Unreadable or 0x00 continues; any other byte replaces
            // status and falls through to failure. For example, a resend answering 0x20 fails with
            // the unsupported-function text instead of being skipped.
            var wait = LegacyStoreSwitchRetryDelay;
            _logService.Warn($"[{cmd}] 보드가 요청을 거부(status=0x{status:X2}) — 저장 방식 전환 중일 수 있어 {wait.TotalSeconds:0}초 후 1회 재시도합니다.");
            _statusNotify?.Invoke($"전광판이 콘텐츠 저장 방식을 바꾸는 중입니다 — {wait.TotalSeconds:0}초 뒤 자동으로 다시 시도합니다. 취소하지 마세요.");
            await StatusRetryDelayHook(wait, ct);
            var retryResult = TryReadLegacyStatus(await session.SendRawAsync(packet, DalnoDex.Desktop.Services.Transfer.AckPolicy.Required, timeout, ct));
            if (retryResult is not null and not LEGACY_STATUS_OK)
                status = retryResult.Value;
            else
            {
                _logService.Info($"[{cmd}] 재시도 성공 — 전송을 계속합니다.");
                _statusNotify?.Invoke("전송을 계속합니다…");
                return;
            }
        }

        // Control reaches this point for 0x40, for other unlisted codes, and for a failed 0x80
        // resend. failureMessage, when given, prefixes the description.
        reason = DescribeLegacyStatus(status.Value);
        var failMessage = failureMessage is null ? reason : $"{failureMessage}: {reason}";
        _logService.Warn($"[{cmd}] 전송 실패 — {reason} (status=0x{status:X2})");
        throw new LegacyStatusRejectedException(failMessage);
    }

    /// <summary>
    /// 스케줄 payload의 블록 분할 전송 — 블록마다 헤더 2바이트(총 블록 수, 블록 번호) + 데이터.
    /// </summary>
    private async Task SendScheduleBlocksAsync(DalnoDex.Desktop.Services.Transfer.ITransferSession session, HexCommand schedCmd, byte[] schedPayload, TimeSpan timeout, CancellationToken ct)
    {
        // Pieces go out in index order through the plain send, without the content-block retry
        // wrapper.
        var blocks = SplitScheduleIntoBlocks(schedPayload, BLOCK_SIZE);
        for (var bi = 0; bi < blocks.Count; bi++)
        {
            ct.ThrowIfCancellationRequested();
            _logService.Debug($"  스케줄 블록 {bi + 1}/{blocks.Count} ({blocks[bi].Length}B)");
            await SendOnSession(session, schedCmd, blocks[bi], timeout, ct);
        }
    }

    /// <summary>스케줄 payload(앞 2바이트 제외)를 blockSize 단위로 나눠 [총 블록 수, 블록 번호] 헤더를 붙인다.</summary>
    internal static List<byte[]> SplitScheduleIntoBlocks(byte[] schedPayload, int blockSize)
    {
        // The first two payload bytes are dropped before splitting. For ten entries, 16+1040 =
        // 1056 bytes become 1054, giving two pieces of 1026 and 32 bytes, each including the
        // 2-byte header.
        var schedData = schedPayload.AsSpan(2).ToArray();
        // At least one piece is produced even when nothing is left after the cut. The piece count
        // and index are single bytes, so only their low 8 bits are sent.
        var n = Math.Max(1, (schedData.Length + blockSize - 1) / blockSize);
        var blocks = new List<byte[]>(n);
        for (var bi = 0; bi < n; bi++)
        {
            var dataStart = bi * blockSize;
            var dataLen = Math.Min(blockSize, schedData.Length - dataStart);
            var block = new byte[2 + dataLen];
            block[0] = (byte)n;
            block[1] = (byte)bi;
            Array.Copy(schedData, dataStart, block, 2, dataLen);
            blocks.Add(block);
        }
        return blocks;
    }

    /// <summary>
    /// Feeds BuildLegacySchedulePayload with the same per-entry conversions that
    /// BuildCombinedSchedulePayload applies to DAT entries. The resulting header carries image
    /// blocks and the entry count but no ANI totals.
    /// </summary>
    private byte[] BuildSchedule99(List<ScheduleEntryItem> enabled, int totalImageBlocks, int[] fileBlockStarts, List<(string Name, byte[] Data)> fileDataList)
        => BuildLegacySchedulePayload(enabled.Count, totalImageBlocks, fileBlockStarts, fileDataList, i =>
        {
            var e = enabled[i];
            var mem = EditorData.EffectToHexByte(e.MainEnterEffect, e.MainEnterDirection);
            var lmEff = e.MainExitEffect >= 0 ? EditorData.EffectToHexByte(e.MainExitEffect, e.MainExitDirection) : 0;
            // Split effects default to 1 when a division is set but no effect is chosen. They stay
            // 0 without a division, which leaves the DSR half empty.
            var dEnterEff = 0;
            if (e.HasDivision)
                dEnterEff = e.SplitEnterEffect >= 0 ? EditorData.EffectToHexByte(e.SplitEnterEffect, e.SplitEnterDirection) : 1;
            var dExitEff = 0;
            if (e.HasDivision)
                dExitEff = e.SplitExitEffect >= 0 ? EditorData.EffectToHexByte(e.SplitExitEffect, e.SplitExitDirection) : 1;
            var speed = EditorData.SpeedOptions[Math.Clamp(e.Speed, 0, DibdProtocol.Model.EditorData.SpeedOptions.Length - 1)].ProtocolValue;
            var hold = EditorData.HoldTimeOptions[Math.Clamp(e.HoldTime, 0, DibdProtocol.Model.EditorData.HoldTimeOptions.Length - 1)].ProtocolValue;
            // A negative split speed or hold falls back to the main option index before the table
            // lookup.
            var slSpeed2 = e.SplitSpeed >= 0 ? e.SplitSpeed : e.Speed;
            var slHold2 = e.SplitHoldTime >= 0 ? e.SplitHoldTime : e.HoldTime;
            var slSpeed = EditorData.SpeedOptions[Math.Clamp(slSpeed2, 0, DibdProtocol.Model.EditorData.SpeedOptions.Length - 1)].ProtocolValue;
            var slHold = EditorData.HoldTimeOptions[Math.Clamp(slHold2, 0, DibdProtocol.Model.EditorData.HoldTimeOptions.Length - 1)].ProtocolValue;
            // Only kinds 1 and 2 set the division flag. Kinds 4 and 5 still trigger DAT conversion
            // but send division 0.
            var division = e.BFormKind is 1 or 2 ? 1 : 0;
            _logService.Debug($"  효과[{i}] EM=0x{mem:X2} LM=0x{lmEff:X2} ED=0x{dEnterEff:X2} LD=0x{dExitEff:X2} Speed={speed}/{slSpeed} Hold={hold}/{slHold} BForm={e.BFormKind} Div={division}");
            return (mem, speed, hold, e.BgImageNo, lmEff, dEnterEff, dExitEff, (e.BFormKind, division, slSpeed, slHold));
        });

    /// <summary>
    /// DAT 이미지 청크: 메타 9B(+첫 블록은 파일명 70B) + 1024B 데이터
    /// </summary>
    private static byte[] BuildImageChunk9A(int globalBlockIdx, int fileBlockCount, int blockIdx, int fileSeqNo, string fileName, byte[] rawData, bool isFirstChunk)
    {
        // dataOffset and dataLen select this block's slice. For a 2500-byte file, block 2 copies
        // bytes 2048-2499 (452 bytes) and leaves the rest of its 1024-byte area zero.
        var dataOffset = blockIdx * BLOCK_SIZE;
        var dataLen = Math.Min(BLOCK_SIZE, rawData.Length - dataOffset);
        // 레이아웃: [0..3] 전역 블록 u32, [4..5] 파일 블록 수 u16, [6..7] 파일 내 블록 번호 u16, [8] 파일 순번, 첫 블록만 UTF-16LE 파일명 70B, 이후 데이터
        var metaSize = isFirstChunk ? META_SIZE + FILENAME_SIZE : META_SIZE;  // 9 or (9+70=79)
        // Every chunk is full size whatever dataLen is: 1103 bytes for a file's first chunk
        // (9+70+1024) and 1033 bytes for the others.
        var packetSize = metaSize + BLOCK_SIZE;  // 마지막 블록 dataLen<1024면 나머지는 0-pad
        var payload = new byte[packetSize];
        int i = 0;
        // globalBlockIdx (u32 LE)
        payload[i++] = (byte)(globalBlockIdx & 0xFF);
        payload[i++] = (byte)((globalBlockIdx >> 8) & 0xFF);
        payload[i++] = (byte)((globalBlockIdx >> 16) & 0xFF);
        payload[i++] = (byte)((globalBlockIdx >> 24) & 0xFF);
        // fileBlockCount (u16 LE)
        payload[i++] = (byte)(fileBlockCount & 0xFF);
        // Block count and in-file index are 16-bit fields here, against 32-bit fields in the ANI
        // chunk, so only their low 16 bits are sent.
        payload[i++] = (byte)((fileBlockCount >> 8) & 0xFF);
        // blockIdx (u16 LE)
        payload[i++] = (byte)(blockIdx & 0xFF);
        payload[i++] = (byte)((blockIdx >> 8) & 0xFF);
        // fileSeqNo (u8)
        payload[i++] = (byte)fileSeqNo;
        // fileName (첫 블록만)
        if (isFirstChunk)
        {
            var nameBytes = Encoding.Unicode.GetBytes(fileName);
            // The name slot always takes 70 bytes, so i advances by 70 even for a shorter name,
            // and data starts at offset 79.
            Array.Copy(nameBytes, 0, payload, i, Math.Min(nameBytes.Length, FILENAME_SIZE));
            i += FILENAME_SIZE;
        }
        // 데이터 청크
        if (dataLen > 0)
            Array.Copy(rawData, dataOffset, payload, i, dataLen);
        return payload;
    }

    /// <summary>
    /// 분할 DAT 변환 (16x16 픽셀 단위 분할).
    /// 입력: 원본 DAT (288B 헤더 + 픽셀)
    /// 출력: LegacyDatHeader.BuildSplitSection1 + Main 픽셀 + LegacyDatHeader.BuildSplitSection2 + Split 픽셀
    /// </summary>
    private byte[] ConvertToSplitDat(byte[] originalDat, ScheduleEntryItem entry, int bitsPerPixel)
    {
        // Input with no bytes past the fixed header is returned unchanged.
        if (originalDat.Length <= LegacyDatHeader.HeaderSize) return originalDat;

        // 이미 2-섹션 분할 DAT면 재변환 생략
        if (DibdProtocol.Image.LegacyDatHeader.IsTwoSectionSplitDat(originalDat))
        {
            _logService.Info("  이미 2-섹션 분할 DAT, 재변환 생략");
            return originalDat;
        }

        // Width/Height 추출
        var width = originalDat[4] | (originalDat[5] << 8);
        // Width and height are little-endian 16-bit values at bytes 4-7, and byte 8 is the colour
        // depth, read as 3 when it is 0.
        var height = originalDat[6] | (originalDat[7] << 8);
        var cf = originalDat[8];                     // 색 심도 바이트
        if (cf == 0) cf = 3;

        // ExtractRegion copies one byte per pixel, and depths 16 and 24 are rejected with
        // NotSupportedException.
        if (cf == 16 || cf == 24)
        {
            var message = $"고색심도(bpp={cf}) DAT의 분할 변환은 미지원 — ExtractRegion 1B/px (16비트 분할 개통 시 보강)";
            _logService.Error("  " + message);
            throw new NotSupportedException(message);
        }

        // ColorFormat (byte[12])
        var colorFormatByte = originalDat[12];
        var colorFormat = (DibdProtocol.Protocol.TextImageColorFormat)colorFormatByte;
        // An undefined colour-format byte is replaced by Bgr233 before the headers are built. The
        // original byte only appears in the log.
        if (!Enum.IsDefined(colorFormat))
        {
            _logService.Debug($"  CF 정규화: 미정의 byte 0x{colorFormatByte:X2} → Bgr233(0x00)");
            colorFormat = DibdProtocol.Protocol.TextImageColorFormat.Bgr233;
        }
        // A zero or negative size leaves the file as it is.
        if (width <= 0 || height <= 0) return originalDat;

        // BlockInfo 추출 — 단일 영역 또는 2-영역 분할
        int mainX, mainY, mainW, mainH, splitX, splitY, splitW, splitH;
        // Two or more entry blocks give explicit rectangles, and only the first two are used.
        if (entry.Blocks.Length >= 2)
        {
            // 2-영역 분할
            mainX = entry.Blocks[0].X; mainY = entry.Blocks[0].Y;
            mainW = entry.Blocks[0].Width; mainH = entry.Blocks[0].Height;
            splitX = entry.Blocks[1].X; splitY = entry.Blocks[1].Y;
            splitW = entry.Blocks[1].Width; splitH = entry.Blocks[1].Height;
        }
        else
        {
            // 단일 영역 분할 (BFormKind=1/2: 좌/우, BFormKind=4/5: 상/하)
            var sz = Math.Max(1, entry.BFormSize);
            // BFormSize below 1 counts as 1. For example, width 192, kind 1 and size 2 give a
            // 32-pixel split at x=160 and a 160-pixel main area, both full height.
            if (entry.BFormKind == 1 || entry.BFormKind == 2)
            {
                // 세로 분할: split이 우측 sz*16px
                splitW = sz * 16;
                mainW = width - splitW;
                mainX = 0; mainY = 0; mainH = height;
                splitX = mainW; splitY = 0; splitH = height;
            }
            else if (entry.BFormKind == 04 || entry.BFormKind == 05)
            {
                // 가로 분할: split이 하단 sz*16px
                splitH = sz * 16;
                // For kind 4 or 5 with height 64 and size 1, the split is the bottom 16 rows from
                // y=48 and the main area is the top 48 rows.
                mainH = height - splitH;
                mainX = 0; mainY = 0; mainW = width;
                splitX = 0; splitY = mainH; splitW = width;
            }
            else
            {
                // 알 수 없는 분할 형식 — DAT 원본 그대로
                return originalDat;
            }
        }

        // 영역 크기가 0 이하면 변환 포기
        if (mainW <= 0 || mainH <= 0 || splitW <= 0 || splitH <= 0)
            return originalDat;

        // 원본 픽셀 (DAT raw 페이로드 = 0x120부터)
        var rawData = new byte[originalDat.Length - LegacyDatHeader.HeaderSize];
        // Pixels start right after LegacyDatHeader.HeaderSize and are read as rows of width bytes,
        // one byte per pixel.
        Array.Copy(originalDat, LegacyDatHeader.HeaderSize, rawData, 0, Math.Min(rawData.Length, originalDat.Length - LegacyDatHeader.HeaderSize));

        // Both regions are cut from the same composite. Each becomes a packed array of width ×
        // height bytes.
        var mainData = ExtractRegion(rawData, width, mainX, mainY, mainW, mainH);
        var splitData = ExtractRegion(rawData, width, splitX, splitY, splitW, splitH);

        // 헤더의 블록 수는 16x16 블록 단위
        var blockCountW = width / 16;
        // Integer division, so a 200-pixel width gives 12 blocks. regions lists the main area
        // first, then the split, for the first section header.
        var blockCountH = height / 16;
        var regions = new (int, int, int, int)[] { (mainX, mainY, mainW, mainH), (splitX, splitY, splitW, splitH) };

        var section1 = DibdProtocol.Image.LegacyDatHeader.BuildSplitSection1(mainW, mainH, cf, blockCountW, blockCountH,
            entry.BFormKind, entry.BFormSize, mainData.Length, regions, colorFormat);
        var section2 = DibdProtocol.Image.LegacyDatHeader.BuildSplitSection2(splitW, splitH, cf, splitX, splitY, blockCountW, blockCountH,
            entry.BFormKind, entry.BFormSize, colorFormat);

        // Output order is section-one header, main pixels, section-two header, then split pixels,
        // and the length is the sum of the four.
        var newDat = new byte[section1.Length + mainData.Length + section2.Length + splitData.Length];
        var pos = 0;
        Array.Copy(section1, 0, newDat, pos, section1.Length);
        pos += section1.Length;
        Array.Copy(mainData, 0, newDat, pos, mainData.Length);
        pos += mainData.Length;
        Array.Copy(section2, 0, newDat, pos, section2.Length);
        pos += section2.Length;
        Array.Copy(splitData, 0, newDat, pos, splitData.Length);

        _logService.Debug($"  분할 DAT: main({mainW}x{mainH}) + split({splitW}x{splitH}) bpp={cf} total={newDat.Length}B");

        return newDat;
    }

    /// <summary>1B/px 합성 이미지에서 직사각 영역을 잘라낸다.</summary>
    private static byte[] ExtractRegion(byte[] composite, int compositeWidth, int blockX, int blockY, int blockW, int blockH)
    {
        // Source index is row × compositeWidth + column. In a 192-wide image with a split at
        // x=160, region pixel (0,0) reads index 160 and (0,1) reads 352. Indexes outside either
        // array are skipped, leaving those bytes 0.
        var result = new byte[blockW * blockH];
        for (int y = 0; y < blockH; y++)
            for (int x = 0; x < blockW; x++)
            {
                var srcIdx = (blockY + y) * compositeWidth + (blockX + x);
                var dstIdx = y * blockW + x;
                if (srcIdx < composite.Length && dstIdx < result.Length)
                    result[dstIdx] = composite[srcIdx];
            }
        return result;
    }

    /// <summary>
    /// ANI 파일 전용 전송 — 화면 설정 → Display STOP → ANI 스케줄 → ANI 블록 → Display START.
    /// 블록 사이 고정 대기 없이 응답 완료 즉시 다음 명령으로 넘어간다.
    /// </summary>
    private async Task<bool> SendAniAllAsync(
        List<ScheduleEntryItem> enabled,
        Action<double, string>? progress,
        CancellationToken ct)
    {
        // Every entry in the list is treated as ANI; this method makes no type check.
        var settings = _settingService.Current;
        var w = settings.DisplayColumnSize * 16;
        var h = settings.DisplayRowSize * 16;
        _logService.Info($"ANI 전송 시작: {enabled.Count}개 항목, 디스플레이 {w}x{h}");

        // 파일 데이터 준비 — 원본 파일명 사용, 중복 시 _2, _3… 부여
        var aniDataList = new List<(string Name, byte[] Data)>();
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in enabled)
        {
            var resolvedPath = ResolveContentPath(entry.FileName);
            byte[] fileData;
            if (!string.IsNullOrEmpty(resolvedPath) && File.Exists(resolvedPath))
            {
                try
                {
                    fileData = File.ReadAllBytes(resolvedPath);
                    _logService.Info($"  [{entry.Index}] ANI: \"{Path.GetFileName(resolvedPath)}\" = {fileData.Length}B");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logService.Warn($"  [{entry.Index}] 파일 읽기 실패: \"{resolvedPath}\" — {ex.Message}");
                    fileData = [];
                }
            }
            else
            {
                _logService.Warn($"  [{entry.Index}] 파일 없음: \"{resolvedPath}\"");
                fileData = [];
            }
            // Names always end in .ani whatever the source extension, so clip.gif becomes clip.ani
            // and a second clip.ani becomes clip_2.ani.
            var candidateName = string.IsNullOrEmpty(resolvedPath) ? $"entry_{entry.Index}.ani" : Path.GetFileNameWithoutExtension(resolvedPath) + ".ani";
            var name = candidateName;
            if (!usedNames.Add(name))
            {
                var stem = Path.GetFileNameWithoutExtension(candidateName);
                var counter = 2;
                do { name = $"{stem}_{counter++}.ani"; }
                while (!usedNames.Add(name));
            }
            aniDataList.Add((name, fileData));
        }

        // 블록 계산
        int totalAniBlocks = 0;
        var fileBlockCounts = new int[enabled.Count];
        var fileBlockStarts = new int[enabled.Count];
        for (int i = 0; i < enabled.Count; i++)
        {
            var len = aniDataList[i].Data.Length;
            // With a single kind, starts run over all entries in list order, using the same
            // ceiling division as SendAllAsync.
            fileBlockCounts[i] = len > 0 ? (len + BLOCK_SIZE - 1) / BLOCK_SIZE : 0;
            fileBlockStarts[i] = totalAniBlocks;
            totalAniBlocks += fileBlockCounts[i];
        }
        _logService.Info($"총 ANI 블록: {totalAniBlocks}");

        var totalSteps = 2 + totalAniBlocks + 1; // Display STOP + 스케줄 + blocks + Display START
        var step = 0;
        void Tick(string msg) { step++; progress?.Invoke((double)step / totalSteps, msg); }

        var ackTimeout = TimeSpan.FromMilliseconds(settings.ResponseLatencyMs);

        await using var session = _sessionService.CreateSession();
        try
        {
            await session.BeginAsync(ct);
            _logService.Info($"ANI 세션 열림 ({settings.ConnectType})");

            var displayParam = (byte)(settings.BitsPerPixel switch { 0 => 2, 2 => 8, _ => 3 });
            var paramPayload = new byte[] { displayParam, (byte)settings.DisplayRowSize, (byte)settings.DisplayColumnSize, 0x00, 0x00, 0xF1 };
            // This path sends the regular display configuration built from settings, not the fixed
            // ANI configuration that SendAllAsync uses when ANI items exist.
            await SendOnSession(session, HexCommand.DisplayConfig, paramPayload, ackTimeout, ct, expectStatusAck: false, detectSwitchNak: true);
            progress?.Invoke(0, "Display STOP...");
            await SendOnSession(session, HexCommand.DisplayControl, [0x02], ackTimeout, ct);
            Tick("Display STOP");

            progress?.Invoke((double)step / totalSteps, "ANI 스케줄 전송...");
            var aniSchedPayload = BuildAniSchedulePayload(enabled.Count, totalAniBlocks, fileBlockStarts, aniDataList);
            _logService.Debug($"ANI 스케줄 페이로드 ({aniSchedPayload.Length}B): {BitConverter.ToString(aniSchedPayload, 0, Math.Min(64, aniSchedPayload.Length))}...");
            // The schedule goes out as one packet, without the 2-byte piece header that
            // SendScheduleBlocksAsync adds.
            await SendOnSession(session, HexCommand.TransmitScheduleData, aniSchedPayload, ackTimeout, ct);
            Tick("ANI 스케줄 완료");

            // 블록 전송
            var aniGlobalBlock = 0;
            for (int aniIdx = 0; aniIdx < enabled.Count; aniIdx++)
            {
                ct.ThrowIfCancellationRequested();
                var (fileName, rawData) = aniDataList[aniIdx];
                var blockCount = fileBlockCounts[aniIdx];
                if (rawData.Length == 0) continue;

                for (int bi = 0; bi < blockCount; bi++)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Invoke((double)step / totalSteps, $"ANI [{aniIdx + 1}/{enabled.Count}] 블록 {bi + 1}/{blockCount}");

                    var blockData = BuildAniChunk93(aniGlobalBlock, blockCount, bi, aniIdx, fileName, rawData, isFirstChunk: bi == 0);
                    // Blocks use the plain send without the retry wrapper, so a transport error
                    // ends the transfer on its first occurrence.
                    await SendOnSession(session, HexCommand.VideoDataBlock, blockData, ackTimeout, ct);
                    aniGlobalBlock++;
                    Tick($"ANI 블록 {aniGlobalBlock}/{totalAniBlocks}");
                }
            }

            // Display START
            progress?.Invoke((double)step / totalSteps, "Display START...");
            await SendOnSession(session, HexCommand.DisplayControl, [0x01], ackTimeout, ct);
            Tick("ANI 전송 완료");

            _logService.Info($"ANI 전송 완료: {enabled.Count}개 항목, {totalAniBlocks}블록");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Unlike SendAllAsync, cancellation here returns false, and LastFailureReason is not
            // set.
            _logService.Warn("ANI 전송 취소됨");
            return false;
        }
        catch (Exception ex)
        {
            _logService.Error($"ANI 전송 실패: {ex.Message}");
            return false;
        }
        finally
        {
            _logService.Info("ANI 세션 종료");
        }
    }

    /// <summary>
    /// 스케줄 페이로드 조립 — 16B 헤더 + N × 104B entry (34B MSR+DSR+예비 + 70B fileName UTF-16LE).
    /// 헤더: [0] CmdKind(0x01) [1] Reserve [2..5] ANI 블록 수 u32 [6..9] 이미지 블록 수 u32 [10] ANI 항목 수 [11] DAT 항목 수 [12] 0x07.
    /// </summary>
    private byte[] BuildCombinedSchedulePayload(
        List<ScheduleEntryItem> enabled,
        int totalAniBlocks, int totalImageBlocks,
        int[] fileBlockStarts,
        List<(string Name, byte[] Data)> fileDataList,
        List<int> aniIndices, List<int> datIndices)
    {
        // Header bytes 10 and 11 hold the sizes of the ANI and DAT index lists, so markers counted
        // in datIndices raise byte 11.
        int entryCount = enabled.Count;
        var payload = new byte[SCHED_HEADER_SIZE + entryCount * SCHED_ENTRY_SIZE];

        // 16B 헤더
        payload[0] = 0x01;    // CmdKind
        payload[1] = 0x00;    // Reserve
        payload[2] = (byte)(totalAniBlocks & 0xFF);
        payload[3] = (byte)((totalAniBlocks >> 8) & 0xFF);
        payload[4] = (byte)((totalAniBlocks >> 16) & 0xFF);
        payload[5] = (byte)((totalAniBlocks >> 24) & 0xFF);
        payload[6] = (byte)(totalImageBlocks & 0xFF);
        payload[7] = (byte)((totalImageBlocks >> 8) & 0xFF);
        payload[8] = (byte)((totalImageBlocks >> 16) & 0xFF);
        payload[9] = (byte)((totalImageBlocks >> 24) & 0xFF);
        payload[10] = (byte)aniIndices.Count;             // ANI 항목 수
        payload[11] = (byte)datIndices.Count;             // DAT 항목 수
        payload[12] = 0x07;

        for (int i = 0; i < entryCount; i++)
        {
            var off = SCHED_HEADER_SIZE + i * SCHED_ENTRY_SIZE;
            var startBlock = fileBlockStarts[i];
            // The FileType tests come before the ANI test, so a marker never gets the ANI layout.
            var isAni = aniIndices.Contains(i);

            var eSettings = enabled[i];
            // 특수 항목(FileType 1=정보문구, 2=페이지 문구): 파일 데이터 전송 없음
            if (eSettings.FileType == 2)
            {
                // 페이지 문구 — DataKind=0x40, [6]=페이지 번호-1 (0..9)
                var pageIndex = (byte)Math.Clamp((eSettings.MarkerPageNumber > 0 ? eSettings.MarkerPageNumber : eSettings.Index) - 1, 0, 9);
                var mem = EditorData.EffectToHexByte(eSettings.MainEnterEffect, eSettings.MainEnterDirection);
                var lmEff = eSettings.MainExitEffect >= 0 ? EditorData.EffectToHexByte(eSettings.MainExitEffect, eSettings.MainExitDirection) : 0;
                var speed = EditorData.SpeedOptions[Math.Clamp(eSettings.Speed, 0, DibdProtocol.Model.EditorData.SpeedOptions.Length - 1)].ProtocolValue;
                var hold = EditorData.HoldTimeOptions[Math.Clamp(eSettings.HoldTime, 0, DibdProtocol.Model.EditorData.HoldTimeOptions.Length - 1)].ProtocolValue;
                // Page markers default their enter and exit effects to 1, speed to 30 and hold to
                // 4. Bytes 0-4 stay zero because no blocks belong to them.
                var memEff = mem > 0 ? mem : 1;
                lmEff = lmEff > 0 ? lmEff : 1;
                speed = speed > 0 ? speed : 30;
                hold = hold >= 0 ? hold : 4;
                payload[off + 5] = 0x40;
                // Byte 6 is the page number minus 1, clamped to 0..9: page 3 gives 2, page 12
                // gives 9, and an Index fallback of 0 gives 0.
                payload[off + 6] = pageIndex;
                payload[off + 7] = (byte)eSettings.BgImageNo;
                payload[off + 8] = (byte)memEff;
                payload[off + 10] = (byte)lmEff;
                payload[off + 11] = (byte)speed;
                payload[off + 12] = (byte)speed;
                payload[off + ANI_META_SIZE] = (byte)speed;
                payload[off + 14] = (byte)hold;
                _logService.Debug($"  스케줄[{i}] 페이지문구 page={pageIndex + 1} EM=0x{memEff:X2} LM=0x{lmEff:X2} Speed={speed} Hold={hold}");
            }
            else if (eSettings.FileType == 1)
            {
                // 정보문구 marker — 데이터는 0x96으로 별도 전송
                payload[off + 5] = 0x10;
                // Info markers use fixed values: data kind 0x10, enter and exit effect 1, speed 30
                // in all three copies, and hold 4. Byte 6 is the entry index.
                payload[off + 6] = (byte)i;
                payload[off + 8] = 1;
                payload[off + 10] = 1;
                payload[off + 11] = payload[off + 12] = payload[off + ANI_META_SIZE] = 30;
                payload[off + 14] = 0x04;
                _logService.Debug($"  스케줄[{i}] 정보문구 marker (DataKind=0x10, EM=01 LM=01 Speed=30 Hold=4)");
            }
            else if (isAni)
            {
                // ANI entry
                payload[off + 0] = (byte)(startBlock & 0xFF);
                // ANI entries carry only the start block, kind 0x01, the screen number and effects
                // 1/1. Speed, hold, division and the DSR bytes stay zero.
                payload[off + 1] = (byte)((startBlock >> 8) & 0xFF);
                payload[off + 2] = (byte)((startBlock >> 16) & 0xFF);
                payload[off + 3] = (byte)((startBlock >> 24) & 0xFF);
                payload[off + 5] = 0x01;  // DataKind: 0x01=ANI
                payload[off + 6] = (byte)i;  // 스케줄 화면 번호
                payload[off + 8] = 0x01;  // EM: 0x01
                payload[off + 10] = 0x01;  // LM: 0x01
                _logService.Debug($"  스케줄[{i}] ANI StartBlock={startBlock}");
            }
            else
            {
                // DAT entry
                var mem = EditorData.EffectToHexByte(eSettings.MainEnterEffect, eSettings.MainEnterDirection);
                // Same conversions as BuildSchedule99. Here lmEff may stay 0, unlike for page
                // markers.
                var lmEff = eSettings.MainExitEffect >= 0 ? EditorData.EffectToHexByte(eSettings.MainExitEffect, eSettings.MainExitDirection) : 0;
                var dEnterEff = 0;
                if (eSettings.HasDivision)
                    dEnterEff = eSettings.SplitEnterEffect >= 0 ? EditorData.EffectToHexByte(eSettings.SplitEnterEffect, eSettings.SplitEnterDirection) : 1;
                var dExitEff = 0;
                if (eSettings.HasDivision)
                    dExitEff = eSettings.SplitExitEffect >= 0 ? EditorData.EffectToHexByte(eSettings.SplitExitEffect, eSettings.SplitExitDirection) : 1;
                var speed = EditorData.SpeedOptions[Math.Clamp(eSettings.Speed, 0, DibdProtocol.Model.EditorData.SpeedOptions.Length - 1)].ProtocolValue;
                var hold = EditorData.HoldTimeOptions[Math.Clamp(eSettings.HoldTime, 0, DibdProtocol.Model.EditorData.HoldTimeOptions.Length - 1)].ProtocolValue;
                var slSpeed2 = eSettings.SplitSpeed >= 0 ? eSettings.SplitSpeed : eSettings.Speed;
                var slHold2 = eSettings.SplitHoldTime >= 0 ? eSettings.SplitHoldTime : eSettings.HoldTime;
                var slSpeed = EditorData.SpeedOptions[Math.Clamp(slSpeed2, 0, DibdProtocol.Model.EditorData.SpeedOptions.Length - 1)].ProtocolValue;
                var slHold = EditorData.HoldTimeOptions[Math.Clamp(slHold2, 0, DibdProtocol.Model.EditorData.HoldTimeOptions.Length - 1)].ProtocolValue;
                int division = eSettings.BFormKind is 1 or 2 ? 1 : 0;

                var memEff = mem > 0 ? mem : 1;
                speed = speed > 0 ? speed : 30;
                hold = hold >= 0 ? hold : 4;
                // memEff is at least 1, so dataKind is 4 for every DAT entry.
                var dataKind = (byte)(memEff > 0 ? 4 : 0);
                payload[off + 0] = (byte)(startBlock & 0xFF);
                payload[off + 1] = (byte)((startBlock >> 8) & 0xFF);
                payload[off + 2] = (byte)((startBlock >> 16) & 0xFF);
                payload[off + 3] = (byte)((startBlock >> 24) & 0xFF);
                payload[off + 4] = (byte)division;  // division: 0=standard, 1=split
                payload[off + 5] = dataKind;
                payload[off + 6] = (byte)i;
                payload[off + 7] = (byte)eSettings.BgImageNo;
                payload[off + 8] = (byte)memEff;
                payload[off + 10] = (byte)lmEff;
                payload[off + 11] = (byte)speed;
                payload[off + 12] = (byte)speed;
                payload[off + ANI_META_SIZE] = (byte)speed;
                payload[off + 14] = (byte)hold;
                // 분할 효과가 있을 때만 DSR 쪽(ED/LD/Speed/Hold) 채움
                if (dEnterEff > 0 || dExitEff > 0)
                {
                    payload[off + MSR_CNT] = dataKind;
                    payload[off + 18] = (byte)dEnterEff;
                    payload[off + 20] = (byte)dExitEff;
                    payload[off + 21] = (byte)slSpeed;
                    payload[off + 22] = (byte)slSpeed;
                    payload[off + 23] = (byte)slSpeed;
                    payload[off + 24] = (byte)slHold;
                }
                _logService.Debug($"  스케줄[{i}] DAT EM=0x{memEff:X2} Speed={speed} Hold={hold}");
            }
            // 특수 항목(FileType 1/2)은 파일명 없음
            if (eSettings.FileType != 1 && eSettings.FileType != 2)
            {
                // Markers leave the 70-byte name slot zero. Every file entry, ANI or DAT, gets its
                // deduplicated name from fileDataList.
                var nameBytes = Encoding.Unicode.GetBytes(fileDataList[i].Name);
                Array.Copy(nameBytes, 0, payload, off + MSR_CNT + DSR_CNT + SPARE_CNT, Math.Min(nameBytes.Length, FILENAME_SIZE));
            }
        }

        return payload;
    }

    /// <summary>
    /// ANI 스케줄 페이로드 조립 (16B 헤더 + N × 104B entry)
    /// </summary>
    private byte[] BuildAniSchedulePayload(int entryCount, int totalAniBlocks, int[] fileBlockStarts, List<(string Name, byte[] Data)> aniDataList)
    {
        // Same entry layout as the combined payload, but header bytes 6-9 and 11 stay zero. Every
        // entry is written as ANI with fixed effects and no speed or hold.
        var payload = new byte[SCHED_HEADER_SIZE + entryCount * SCHED_ENTRY_SIZE];

        payload[0] = 0x01;
        payload[1] = 0x00;
        payload[2] = (byte)(totalAniBlocks & 0xFF);
        payload[3] = (byte)((totalAniBlocks >> 8) & 0xFF);
        payload[4] = (byte)((totalAniBlocks >> 16) & 0xFF);
        payload[5] = (byte)((totalAniBlocks >> 24) & 0xFF);
        payload[10] = 0x01;
        payload[12] = 0x07;

        for (int i = 0; i < entryCount; i++)
        {
            var off = SCHED_HEADER_SIZE + i * SCHED_ENTRY_SIZE;
            var startBlock = fileBlockStarts[i];

            _logService.Debug($"  ANI 스케줄[{i}] StartBlock={startBlock} DataKind=0x01 EMEffect=0x01");
            payload[off + 0] = (byte)(startBlock & 0xFF);
            payload[off + 1] = (byte)((startBlock >> 8) & 0xFF);
            payload[off + 2] = (byte)((startBlock >> 16) & 0xFF);
            payload[off + 3] = (byte)((startBlock >> 24) & 0xFF);
            payload[off + 4] = 0x00;
            payload[off + 5] = 0x01;  // DataKind: 0x01=ANI
            payload[off + 6] = (byte)i;  // 스케줄 화면 번호
            payload[off + 7] = 0x00;
            payload[off + 8] = 0x01;  // EM: 0x01
            payload[off + 10] = 0x01;  // LM: 0x01
            var nameBytes = Encoding.Unicode.GetBytes(aniDataList[i].Name);
            Array.Copy(nameBytes, 0, payload, off + MSR_CNT + DSR_CNT + SPARE_CNT, Math.Min(nameBytes.Length, FILENAME_SIZE));

            _logService.Debug($"  [HEX] ANI entry[{i}]: {BitConverter.ToString(payload, off, MSR_CNT + DSR_CNT)}");
        }

        return payload;
    }

    /// <summary>ANI 블록: 메타 13B(+첫 블록은 파일명 70B) + 1024B 데이터</summary>
    private static byte[] BuildAniChunk93(int globalBlockIdx, int fileBlockCount, int blockIdx, int fileSeqNo, string fileName, byte[] rawData, bool isFirstChunk)
    {
        // Same slicing as BuildImageChunk9A. Chunks are 1107 bytes for a file's first block
        // (13+70+1024) and 1037 bytes after that.
        var dataOffset = blockIdx * BLOCK_SIZE;
        var dataLen = Math.Min(BLOCK_SIZE, rawData.Length - dataOffset);
        // 레이아웃: [0..3] 전역 블록 u32, [4..7] 파일 블록 수 u32, [8..11] 파일 내 블록 번호 u32, [12] 파일 순번, 첫 블록만 UTF-16LE 파일명 70B, 이후 데이터
        var metaSize = isFirstChunk ? ANI_META_SIZE + FILENAME_SIZE : ANI_META_SIZE;  // 13 or (13+70=83)
        var packetSize = metaSize + BLOCK_SIZE;  // 마지막 블록 dataLen<1024면 나머지는 0-pad
        var payload = new byte[packetSize];
        int i = 0;
        // globalBlockIdx (u32 LE)
        payload[i++] = (byte)(globalBlockIdx & 0xFF);
        payload[i++] = (byte)((globalBlockIdx >> 8) & 0xFF);
        payload[i++] = (byte)((globalBlockIdx >> 16) & 0xFF);
        payload[i++] = (byte)((globalBlockIdx >> 24) & 0xFF);
        // fileBlockCount (u32 LE)
        payload[i++] = (byte)(fileBlockCount & 0xFF);
        // Block count and in-file index are full 32-bit little-endian fields here, which makes the
        // ANI meta 13 bytes against 9 for DAT.
        payload[i++] = (byte)((fileBlockCount >> 8) & 0xFF);
        payload[i++] = (byte)((fileBlockCount >> 16) & 0xFF);
        payload[i++] = (byte)((fileBlockCount >> 24) & 0xFF);
        // blockIdx (u32 LE)
        payload[i++] = (byte)(blockIdx & 0xFF);
        payload[i++] = (byte)((blockIdx >> 8) & 0xFF);
        payload[i++] = (byte)((blockIdx >> 16) & 0xFF);
        payload[i++] = (byte)((blockIdx >> 24) & 0xFF);
        // fileSeqNo (u8)
        payload[i++] = (byte)fileSeqNo;
        // fileName (첫 블록만)
        if (isFirstChunk)
        {
            var nameBytes = Encoding.Unicode.GetBytes(fileName);
            Array.Copy(nameBytes, 0, payload, i, Math.Min(nameBytes.Length, FILENAME_SIZE));
            i += FILENAME_SIZE;
        }
        // 데이터 청크
        if (dataLen > 0)
            Array.Copy(rawData, dataOffset, payload, i, dataLen);
        return payload;
    }
}
