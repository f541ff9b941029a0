/*
 * Reads and writes a list of schedule entries in a custom binary layout, and also reads two older
 * layouts. Load picks the parser by the first four bytes. A "DPLA" or "DBGP" header leads to
 * repeated DeserializeEntry calls. Other data is parsed as fixed 288-byte records when its length
 * is a multiple of 288, or as UTF-8 lines otherwise. Save writes the header and then one
 * SerializeEntry record per entry, and DeserializeEntry must consume those records in exactly the
 * same field order. Every load path pads its result with blank entries up to 256 slots, and a
 * missing file yields 256 blank entries.
 */
using System.IO;
using System.Text;
using DalnoDex.Desktop.Models;

namespace DalnoDex.Desktop.Services;

/// <summary>노드 파일(.pla, .bgp) 파일 저장/불러오기 서비스</summary>
public class ScheduleFileService
{
    // 바이너리 포맷
    private static readonly byte[] PLA_MAGIC = "DPLA"u8.ToArray();
    /// <summary>
    /// Only the header differs between the two kinds; Load accepts either magic and parses both the
    /// same way.
    /// </summary>
    private static readonly byte[] BGP_MAGIC = "DBGP"u8.ToArray();
    private const ushort VERSION = 1;
    private const int HEADER_SIZE = 8; // magic(4) + version(2) + count(2)
    /// <summary>
    /// Loaded lists are padded to this many slots; a longer list is kept whole, because padding
    /// only adds entries.
    /// </summary>
    private const int DEFAULT_COUNT = 256;

    /// <summary>PLA 파일 불러오기</summary>
    public List<ScheduleFileEntry> Load(string filePath)
    {
        // A missing file is not an error: the caller gets 256 blank entries, the same as
        // CreateDefaults.
        if (!File.Exists(filePath))
            return CreateDefaults();

        var data = File.ReadAllBytes(filePath);
        // Eight bytes are needed for the header, and shorter data throws before any legacy format
        // is tried.
        if (data.Length < HEADER_SIZE)
            throw new InvalidDataException("PLA 파일이 너무 짧습니다");

        // 바이너리 포맷: DPLA 또는 DBGP로 시작
        var magic = Encoding.ASCII.GetString(data, 0, 4);
        // Any other first four bytes mean a legacy layout; a length that divides by 288 (for
        // example 576 bytes, giving two records) selects the fixed-record parser.
        if (magic != "DPLA" && magic != "DBGP")
        {
            // 레거시 포맷 호환
            // TG v2.1.9.5 포맷: 288바이트 고정 엔트리 이진 포맷 감지
            if (data.Length > 0 && data.Length % 288 == 0)
                return ParseLegacyBinary(data, filePath);
            // 텍스트 포맷 (줄당 하나의 문자열)
            return LoadLegacyText(data);
        }

        // 바이너리 포맷 파싱
        ushort entryCount = BitConverter.ToUInt16(data, 6);
        var entries = new List<ScheduleFileEntry>();
        int offset = HEADER_SIZE;
        int count = 0;

        // Parsing stops at the header count (bytes 6–7) or at the end of data, whichever comes
        // first. Each DeserializeEntry call reports how many bytes it used, so the next record
        // starts right after it. The version word at bytes 4–5 is not read.
        while (offset < data.Length && count < entryCount)
        {
            // A record that is cut short still yields an entry, with defaults for its missing
            // fields; when even the 25 fixed bytes are missing, the consumed length runs to the
            // end of data and this loop ends.
            var (entry, consumed) = DeserializeEntry(data, offset, count);
            entries.Add(entry);
            offset += consumed;
            count++;
        }

        // 부족한 항목은 기본값으로
        while (entries.Count < DEFAULT_COUNT)
            entries.Add(new ScheduleFileEntry { Index = entries.Count });

        // Slots beyond the stored count are blank entries whose Index continues the sequence; for
        // example, a file with 10 records returns indices 0–9 as read and 10–255 as blank.
        return entries;
    }

    /// <summary>PLA 파일 저장</summary>
    public void Save(string filePath, List<ScheduleFileEntry> entries, bool isBgp = false)
    {
        // The whole file is built in memory and written in one call, so an exception during
        // serialization happens before the file on disk is touched.
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        // 헤더
        bw.Write(isBgp ? BGP_MAGIC : PLA_MAGIC);
        bw.Write(VERSION);
        // The count is cast to ushort, so only lists of up to 65535 entries record their true
        // count.
        bw.Write((ushort)entries.Count);

        // 엔트리
        foreach (var entry in entries)
            SerializeEntry(bw, entry);

        // Parent folders are created first; a bare file name has no directory part and goes to the
        // current directory.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllBytes(filePath, ms.ToArray());
    }

    /// <summary>단일 엔트리 직렬화</summary>
    private void SerializeEntry(BinaryWriter bw, ScheduleFileEntry e)
    {
        // Field order and widths here must match DeserializeEntry exactly. Each int is cast to a
        // byte or ushort and keeps only its low bits, so an EffectSpeed of 300 is stored as 44.
        bw.Write((byte)(e.Enabled ? 1 : 0));
        bw.Write((byte)e.Effect);
        bw.Write((byte)e.EffectDirection);
        bw.Write((byte)e.EffectSpeed);
        bw.Write((byte)e.HoldTime);
        bw.Write((byte)e.FontCode);
        bw.Write((byte)e.CharCode);
        bw.Write((byte)e.DisplayControl);
        bw.Write((byte)e.DisplayMethod);
        // Coordinates take two bytes each, giving a range of 0–65535.
        bw.Write((ushort)e.XStart);
        bw.Write((ushort)e.YStart);
        bw.Write((ushort)e.XEnd);
        bw.Write((ushort)e.YEnd);
        bw.Write((byte)e.BackgroundImage);
        bw.Write((byte)e.DisplayKind);
        bw.Write((byte)(e.BlockAdd ? 1 : 0));
        bw.Write((byte)(e.LeftDiv ? 1 : 0));
        bw.Write((byte)(e.RightDiv ? 1 : 0));
        bw.Write((byte)e.ModulePosition);
        bw.Write((byte)e.CodeKind);

        // 비가변 데이터 끝
        bw.Write((byte)e.SaveControl);

        // 텍스트 내용 (UTF-8, 2바이트 길이 접두)
        var ltcBytes = Encoding.UTF8.GetBytes(e.TextContent ?? "");
        // Strings are written as a two-byte byte count followed by the UTF-8 bytes, so null and
        // empty text both become length 0.
        bw.Write((ushort)ltcBytes.Length);
        bw.Write(ltcBytes);

        // 블록 색상
        bw.Write((ushort)e.Colors.Length);
        // Each color keeps only its low byte, and the count written before the colors lets the
        // reader size the array.
        foreach (var c in e.Colors)
            bw.Write((byte)c);

        // 파일 이름
        var fnBytes = Encoding.UTF8.GetBytes(e.FileName ?? "");
        // An empty or null name is written with length 0; on load, a length of 0 leaves FileName
        // null.
        bw.Write((ushort)fnBytes.Length);
        bw.Write(fnBytes);

        // 텍스트 블록
        // 포맷: 블록 수(1) + 분할 유형(1) + [각 블록]
        if (e.Blocks != null && e.Blocks.Length > 0)
        {
            // The block count is a single byte, and the division kind is written once per entry,
            // right after that count.
            bw.Write((byte)e.Blocks.Length);
            bw.Write((byte)e.DivisionKind);
            foreach (var b in e.Blocks)
            {
                // 블록 텍스트 (UTF-8, 2바이트 길이 접두)
                var bTextBytes = Encoding.UTF8.GetBytes(b.Text ?? "");
                bw.Write((ushort)bTextBytes.Length);
                bw.Write(bTextBytes);
                // 블록 속성: FontIdx, ColorIdx, BgColorIdx + 제어 바이트 4개
                bw.Write((byte)b.FontIndex);
                bw.Write((byte)b.ColorIndex);
                bw.Write((byte)b.BgColorIndex);
                bw.Write((byte)0); // 태그 시작 제어 (기본값)
                bw.Write((byte)0); // 붙임 모드 (기본값)
                bw.Write((byte)0); // 출력 제어 (기본값)
                bw.Write((byte)0); // 블록 예약
                // 위치/크기
                bw.Write((ushort)b.X);
                bw.Write((ushort)b.Y);
                bw.Write((ushort)b.Width);
                bw.Write((ushort)b.Height);
                // 블록별 배경 이미지 경로
                var bBgBytes = Encoding.UTF8.GetBytes(b.BackgroundImagePath ?? "");
                bw.Write((ushort)bBgBytes.Length);
                bw.Write(bBgBytes);
                // 블록 색상 모드
                bw.Write((byte)0xFF); // _BlockColor 기본값 (무시)
                // DeserializeEntry skips these two trailing bytes whenever two bytes remain.
                bw.Write((byte)0);    // MT_BLOCK_USER
            }
        }
        else
        {
            // An entry without blocks still writes the two-byte block header, so the reader always
            // finds a count byte at this point.
            bw.Write((byte)0); // 블록 수 0
            bw.Write((byte)0); // 분할 유형
        }

        // ── 확장 효과 매개변수 (0xFE 식별자) ──
        // MainExitEffect < 0 = 없음, byte 255 = 없음
        bw.Write((byte)0xFE);
        // A negative exit effect is stored as 255, and DeserializeEntry turns 255 back into -1;
        // the 0xFE marker before it lets the reader detect this section.
        bw.Write((byte)(e.MainExitEffect < 0 ? 255 : e.MainExitEffect));
        bw.Write((byte)e.MainExitDirection);
        bw.Write((byte)e.SplitEnterEffect);
        bw.Write((byte)e.SplitEnterDirection);
        bw.Write((byte)(e.SplitExitEffect < 0 ? 255 : e.SplitExitEffect));
        bw.Write((byte)e.SplitExitDirection);
        // The eight bytes after the marker have a fixed size; the reader takes all eight or none
        // of them.
        bw.Write((byte)e.BFormKind);
        bw.Write((byte)e.BFormSize);

        // ── 확장 블록 서브엔트리 (0xFD 식별자) ──
        bw.Write((byte)0xFD);
        // The payload size covers the FileType byte plus the two-byte page number, and it lets the
        // reader jump to the section end regardless of how many fields it knows.
        bw.Write((ushort)3); // 페이로드 크기
        bw.Write((byte)e.FileType);
        bw.Write((ushort)e.MarkerPageNumber);
    }

    /// <summary>단일 엔트리 역직렬화</summary>
    private (ScheduleFileEntry entry, int consumed) DeserializeEntry(byte[] data, int offset, int index)
    {
        // Returns the entry and the number of bytes it used. Load adds that number to its offset
        // to find the next record, so the count must cover every byte read, skipped ones included.
        int start = offset;
        var e = new ScheduleFileEntry { Index = index };

        int len = data.Length;

        // The 25 fixed bytes are nine single bytes, four ushort coordinates (8 bytes) and eight
        // more single bytes. With fewer left, all remaining data is reported as consumed, so Load
        // stops.
        if (offset + 25 > len) // 최소 고정 필드
            return (e, len - start);

        e.Enabled = data[offset++] != 0;
        e.Effect = data[offset++];
        e.EffectDirection = data[offset++];
        e.EffectSpeed = data[offset++];
        e.HoldTime = data[offset++];
        e.FontCode = data[offset++];
        e.CharCode = data[offset++];
        e.DisplayControl = data[offset++];
        e.DisplayMethod = data[offset++];
        // Coordinates come back as 0–65535, mirroring the ushort casts in SerializeEntry.
        e.XStart = BitConverter.ToUInt16(data, offset); offset += 2;
        e.YStart = BitConverter.ToUInt16(data, offset); offset += 2;
        e.XEnd = BitConverter.ToUInt16(data, offset); offset += 2;
        e.YEnd = BitConverter.ToUInt16(data, offset); offset += 2;
        e.BackgroundImage = data[offset++];
        e.DisplayKind = data[offset++];
        e.BlockAdd = data[offset++] != 0;
        e.LeftDiv = data[offset++] != 0;
        e.RightDiv = data[offset++] != 0;
        e.ModulePosition = data[offset++];
        e.CodeKind = data[offset++];
        e.SaveControl = data[offset++];

        // 텍스트 내용
        if (offset + 2 > len) return (e, offset - start);
        // Each length prefix is capped at the bytes that remain after it, so a damaged prefix
        // reads a shorter string instead of running past the array; a prefix of 50 with 10 bytes
        // left reads 10.
        int ltcLen = Math.Min(BitConverter.ToUInt16(data, offset), len - offset - 2);
        offset += 2;
        e.TextContent = Encoding.UTF8.GetString(data, offset, ltcLen);
        offset += ltcLen;

        // 색상 배열
        if (offset + 2 > len) return (e, offset - start);
        // Colors use the same cap, at one byte per color.
        int colorCount = Math.Min(BitConverter.ToUInt16(data, offset), len - offset - 2);
        offset += 2;
        e.Colors = new int[colorCount];
        for (int i = 0; i < colorCount; i++)
            e.Colors[i] = data[offset++];

        // 파일 이름
        if (offset + 2 > len) return (e, offset - start);
        int fnLen = Math.Min(BitConverter.ToUInt16(data, offset), len - offset - 2);
        offset += 2;
        // A zero length leaves FileName null, so an empty name saved by SerializeEntry comes back
        // as null.
        if (fnLen > 0)
            e.FileName = Encoding.UTF8.GetString(data, offset, fnLen);
        offset += fnLen;

        // 텍스트 블록
        if (offset < len)
        {
            // The block count and division kind are read only if bytes remain; a record that ends
            // here keeps Blocks null and DivisionKind 0.
            byte blockCount = data[offset++];
            // 분할 유형 다음 바이트
            if (offset < len) e.DivisionKind = data[offset++];
            // A count of 0 leaves Blocks null rather than an empty array.
            if (blockCount > 0)
            {
                e.Blocks = new EditorTextBlock[blockCount];
                // Each pass needs more than two bytes left to read a block's length prefix; if the
                // data ends early, the remaining array slots stay null.
                for (int bi = 0; bi < blockCount && offset + 2 < len; bi++)
                {
                    var block = new EditorTextBlock();
                    int bLen = Math.Min(BitConverter.ToUInt16(data, offset), len - offset - 2);
                    offset += 2;
                    block.Text = Encoding.UTF8.GetString(data, offset, bLen);
                    offset += bLen;
                    // Fifteen bytes follow the text: three index bytes, four control bytes and
                    // four ushort values. If they are not all present, the block keeps only its
                    // text and the loop moves on.
                    if (offset + 15 > len)
                    {
                        e.Blocks[bi] = block;
                        continue;
                    }
                    block.FontIndex = data[offset++];
                    block.ColorIndex = data[offset++];
                    block.BgColorIndex = data[offset++];
                    offset++; // 태그 시작 제어
                    offset++; // 붙임 모드
                    offset++; // 출력 제어
                    offset++; // 예약
                    block.X = BitConverter.ToUInt16(data, offset); offset += 2;
                    block.Y = BitConverter.ToUInt16(data, offset); offset += 2;
                    block.Width = BitConverter.ToUInt16(data, offset); offset += 2;
                    block.Height = BitConverter.ToUInt16(data, offset); offset += 2;
                    // 블록별 배경 이미지 경로
                    if (offset + 2 <= len)
                    {
                        // The background path is read only when its prefix fits, and a zero length
                        // leaves the path null.
                        int bBgLen = Math.Min(BitConverter.ToUInt16(data, offset), len - offset - 2);
                        offset += 2;
                        if (bBgLen > 0)
                            block.BackgroundImagePath = Encoding.UTF8.GetString(data, offset, bBgLen);
                        offset += bBgLen;
                    }
                    // 블록 색상 모드
                    if (offset + 2 <= len)
                    {
                        // The two color-mode bytes are skipped without being stored.
                        offset++; // _BlockColor
                        offset++; // ColorType
                    }
                    e.Blocks[bi] = block;
                }
            }
        }

        // ── 확장 효과 매개변수 (0xFE 식별자) ──
        if (offset < len && data[offset] == 0xFE)
        {
            // The section is recognised only when its marker byte sits exactly at the current
            // offset; otherwise the fields keep their defaults, such as -1 for both exit effects.
            offset++; // 식별자 건너뛰기
            if (offset + 8 <= len)
            {
                byte mt = data[offset++];
                // Byte 255 maps back to -1, the "none" value written by SerializeEntry; the split
                // enter effect gets the same mapping here.
                e.MainExitEffect = mt == 255 ? -1 : mt;
                e.MainExitDirection = data[offset++];
                byte se = data[offset++];
                e.SplitEnterEffect = se == 255 ? -1 : se;
                e.SplitEnterDirection = data[offset++];
                byte st = data[offset++];
                e.SplitExitEffect = st == 255 ? -1 : st;
                e.SplitExitDirection = data[offset++];
                e.BFormKind = data[offset++];
                e.BFormSize = data[offset++];
            }
        }

        // ── 확장 블록 서브엔트리 (0xFD 식별자) ──
        if (offset < len && data[offset] == 0xFD)
        {
            // As with 0xFE, this section is read only when its marker comes next.
            offset++; // 식별자 건너뛰기
            if (offset + 2 <= len)
            {
                ushort subLen = BitConverter.ToUInt16(data, offset);
                offset += 2;
                // The section end is capped at the data length. Jumping to it afterwards skips any
                // extra payload; a size of 5 with the three known bytes read skips two more bytes.
                int subEnd = Math.Min(offset + subLen, len);
                if (offset < subEnd) e.FileType = data[offset++];
                if (offset + 2 <= subEnd)
                {
                    e.MarkerPageNumber = BitConverter.ToUInt16(data, offset);
                    offset += 2;
                }
                offset = subEnd;
            }
        }

        // The consumed count includes any marker sections that were read.
        return (e, offset - start);
    }

    /// <summary>TG v2.1.9.5 PLA 이진 포맷 파싱 (엔트리당 288바이트).</summary>
    private static List<ScheduleFileEntry> ParseLegacyBinary(byte[] raw, string filePath)
    {
        // Records are fixed at 288 bytes, and Load calls this only when the length divides evenly,
        // so no partial record is left over.
        int count = raw.Length / 288;
        // The node file's own directory is the last place tried when resolving stored file names.
        string dir = Path.GetDirectoryName(filePath) ?? "";
        var entries = new List<ScheduleFileEntry>();

        // 한국어 텍스트 디코딩을 위해 코드 페이지 등록
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Code page 949 is available only after the code-pages provider is registered, so
        // registration comes first.
        var euckr = Encoding.GetEncoding(949);

        for (int i = 0; i < count; i++)
        {
            // Each record starts at i × 288 (record 2 starts at byte 576), and every field below
            // is read at a fixed offset from that start.
            int baseOff = i * 288;

            // [12] 사용 여부 — 0이 아니면 사용
            bool used = raw[baseOff + 12] != 0;

            // [15..114] 파일 이름 (100바이트 CP949, null 종료)
            var fileNameBytes = new byte[100];
            Array.Copy(raw, baseOff + 15, fileNameBytes, 0, 100);
            // The name ends at the first zero byte, or fills all 100 bytes if there is none.
            int nullIdx = Array.IndexOf(fileNameBytes, (byte)0);
            int strLen = nullIdx >= 0 ? nullIdx : 100;
            string rawFileName = euckr.GetString(fileNameBytes, 0, strLen).TrimEnd('\0');

            // 전체 경로 확인 (이미지는 ImgDisk, 영상은 AniDisk)
            string fileName = "";
            // A name ending in .ani or .gif is looked for in the video folder, and any other name
            // in the image folder. If it is absent there, it is tried next to the node file; if
            // still absent, the bare name is kept.
            if (!string.IsNullOrEmpty(rawFileName))
            {
                // 확장자에 따라 적절한 디렉터리 결정
                string subDir = rawFileName.EndsWith(".ani", StringComparison.OrdinalIgnoreCase)
                             || rawFileName.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                    ? DalnoDex.Desktop.Helpers.AppPaths.VideoDir
                    : DalnoDex.Desktop.Helpers.AppPaths.ImageDir;
                var resolved = Path.Combine(subDir, rawFileName);
                if (System.IO.File.Exists(resolved))
                    fileName = resolved;
                else
                {
                    // 폴백: 노드 파일 디렉터리를 기준으로 해석
                    var legacyResolved = Path.Combine(dir, rawFileName);
                    fileName = System.IO.File.Exists(legacyResolved) ? legacyResolved : rawFileName;
                }
            }

            // [221..274] 효과 매개변수 (v2.1.9.5 확장 필드)
            int rawMainEffect = 0, rawMainDir = 0, rawSplitEffect = -1;
            int rawSplitDir = 0, localSpeed = 30, holdTime = 2;
            int rawLtcOut = 0, divisionKind = 0;
            // When this block is skipped, the defaults above apply: speed 30, hold 2 and no split
            // effect.
            if (baseOff + 280 <= raw.Length)
            {
                divisionKind = BitConverter.ToInt16(raw, baseOff + 221);
                rawMainEffect = raw[baseOff + 223];
                rawMainDir = raw[baseOff + 224];
                int v2split = raw[baseOff + 229];
                rawSplitDir = raw[baseOff + 230];
                // Byte 255 in the split effect means none and becomes -1.
                rawSplitEffect = v2split == 255 ? -1 : v2split;
                localSpeed = BitConverter.ToInt32(raw, baseOff + 239);
                holdTime = BitConverter.ToInt32(raw, baseOff + 243);
                rawLtcOut = BitConverter.ToInt32(raw, baseOff + 271);
            }

            // EffectType → 콤보 인덱스 변환
            int convertedEffect = TGEffectTypeToComboIndex(rawMainEffect);
            // Both raw values are mapped to list positions, and the direction mapping depends on
            // the raw effect type, not on the converted index.
            int convertedDir = TGEffectDirToComboIndex(rawMainEffect, rawMainDir);

            // 전환(분할) 매핑
            int convertedSplitEffect = rawSplitEffect >= 0 ? TGEffectTypeToComboIndex(rawSplitEffect) : -1;
            // With no split effect, the split direction is 0 and the split effect stays -1.
            int convertedSplitDir = rawSplitEffect >= 0 ? TGEffectDirToComboIndex(rawSplitEffect, rawSplitDir) : 0;

            // An entry is enabled only if the used flag is set and a name was present. The raw
            // name is also kept as text, speed and hold are clamped to 0–255, and any positive
            // division kind becomes 1.
            var entry = new ScheduleFileEntry
            {
                Index = i,
                Enabled = used && !string.IsNullOrEmpty(rawFileName),
                FileName = fileName,
                TextContent = rawFileName, // 파일 이름만 저장된 경우 텍스트 보존
                Effect = convertedEffect,
                EffectDirection = convertedDir,
                EffectSpeed = Math.Clamp(localSpeed, 0, 255),
                HoldTime = Math.Clamp(holdTime, 0, 255),
                BackgroundImage = rawLtcOut,
                DivisionKind = divisionKind > 0 ? 1 : 0,
            };

            // 시퀀스 파일 형식 감지 (RscType = raw[13])
            byte rscType = raw[baseOff + 13];
            // 0x32 up to but not including 0x54 covers 50–83. Such records become page markers
            // numbered from 1 by slot (slot 0 gets page 1), and any resolved file name is replaced
            // by a fixed label.
            if (rscType >= 0x32 && rscType < 0x54) // MFMT_MARK (50-83)
            {
                // 페이지 마커: 빈 콘텐츠의 특수 트랙
                entry.FileType = 2; // DivisionFileType.PageMarker
                entry.FileName = "페이지문구";
                entry.MarkerPageNumber = i + 1;
                entry.Blocks = []; // 콘텐츠 없음
            }
            else if (rscType >= 0x14 && rscType < 0x19) // MFMT_INFO_TXT (20-24)
            {
                // Types 0x14–0x18 (20–24) become info entries with a fixed label and no blocks.
                entry.FileType = 1; // DivisionFileType.Info
                entry.FileName = "정보문구";
                entry.Blocks = [];
            }
            else if (convertedSplitEffect >= 0)
            {
                // 블록 전환 효과가 있는 큰글자 선형
                entry.Blocks = [new EditorTextBlock()];
            }

            // Other records get one empty block when a split effect exists, and keep Blocks null
            // otherwise.
            entries.Add(entry);
        }

        // 항상 256개 슬롯으로 패딩
        while (entries.Count < DEFAULT_COUNT)
            entries.Add(new ScheduleFileEntry { Index = entries.Count });

        // Padding fills up to 256 slots; a file with more than 256 records keeps them all.
        return entries;
    }

    /// <summary>TG v2.1.9.5 EffectType → 콤보 박스 인덱스 (0-based).</summary>
    private static int TGEffectTypeToComboIndex(int tgType) => tgType switch
    {
        0  => 0,  // 효과없음 → 없음
        1  => 0,  // 이동블록1 → 없음
        2  => 1,  // 횡밀기 → 횡
        3  => 2,  // 이미지블라인드 → 블라인드
        4  => 3,  // 지붕열기 → 지붕
        5  => 4,  // 닫기 → 닫기
        6  => 5,  // 종횡펼치기 → 종횡
        7  => 5,  // 폭포효과 → 종횡 (근사값)
        8  => 6,  // 점진 → 폭포
        9  => 7,  // 점진(왼쪽만) → 점진
        10 => 8,  // 점노출 → 점노출
        11 => 9,  // 글자누적
        _  => 0,
    };

    /// <summary>TG v2.1.9.5 Direction → 콤보 박스 인덱스 (0-based).
    /// TG 범례:
    ///   EffectType 2 (횡): 0=다이렉트, 5-8=횡방향
    ///   EffectType 3 (블라인드), EffectType 4 (지붕): 5-8=횡방향
    ///   EffectType 5 (닫기): 17-20=종방향
    ///   EffectType 6/7 (종황): 5-9=횡방향
    ///   EffectType 8 (폭포): 23-26, EffectType 9 (점진): 27-31, EffectType 10 (점노출): 27-32
    ///   EffectType 11 (글자): 다이렉트
    /// 콤보 박스 SelectedIndex는 실제 direction 값이 아닌 범례 위치 사용 (독립적) </summary>
    private static int TGEffectDirToComboIndex(int tgType, int tgDir) => tgType switch
    {
        0 => Math.Clamp(tgDir, 0, 4),                          // 효과없음: 다이렉트(0)~이동(4)
        2 or 3 or 4 => tgDir >= 5 && tgDir <= 8 ? tgDir - 5 : 0, // 횡류형: 0~3
        5 => tgDir >= 17 && tgDir <= 20 ? tgDir - 17 : 0,       // 닫기: 0~3
        6 or 7 => tgDir >= 5 && tgDir <= 9 ? tgDir - 5 : 0,     // 종황/폭포: 0~4
        8 => tgDir >= 23 && tgDir <= 26 ? tgDir - 23 : 0,       // 폭포도착: 0~3
        9 => tgDir >= 27 && tgDir <= 31 ? tgDir - 27 : 0,       // 점진: 0~4
        10 => tgDir >= 27 && tgDir <= 32 ? tgDir - 27 : 0,      // 점노출: 0~5
        11 => 0,                                                // 글자누적: 직출
        _ => 0,
    };

    /// <summary>가장 가까운 속도 콤보 인덱스 찾기</summary>
    private static int FindClosestSpeedIndex(int protocolValue)
    {
        // A linear scan keeps the option whose ProtocolValue is nearest. Ties keep the earlier
        // index because the comparison is strict: with values 10, 20, 30 and input 25, the
        // distances are 15, 5, 5 and index 1 wins. An empty option list returns 0.
        int best = 0;
        int bestDist = int.MaxValue;
        for (int i = 0; i < DibdProtocol.Model.EditorData.SpeedOptions.Length; i++)
        {
            int dist = Math.Abs(DibdProtocol.Model.EditorData.SpeedOptions[i].ProtocolValue - protocolValue);
            if (dist < bestDist) { bestDist = dist; best = i; }
        }
        return best;
    }

    /// <summary>가장 가까운 유지시간 콤보 인덱스 찾기</summary>
    private static int FindClosestHoldIndex(int protocolValue)
    {
        // This is the same nearest-value search, run over the hold-time options.
        int best = 0;
        int bestDist = int.MaxValue;
        for (int i = 0; i < DibdProtocol.Model.EditorData.HoldTimeOptions.Length; i++)
        {
            int dist = Math.Abs(DibdProtocol.Model.EditorData.HoldTimeOptions[i].ProtocolValue - protocolValue);
            if (dist < bestDist) { bestDist = dist; best = i; }
        }
        return best;
    }

    /// <summary>레거시 텍스트 포맷 불러오기</summary>
    private List<ScheduleFileEntry> LoadLegacyText(byte[] data)
    {
        // The whole file is decoded as UTF-8 and yields one entry per line.
        var text = Encoding.UTF8.GetString(data);
        // Trimming each piece also removes the carriage return left by CRLF line endings.
        var lines = text.Split('\n', StringSplitOptions.TrimEntries);
        var entries = new List<ScheduleFileEntry>();

        foreach (var line in lines)
        {
            // Blank lines get no slot, so the next non-blank line takes the next index; reading
            // stops once 256 entries exist.
            if (string.IsNullOrEmpty(line)) continue;
            if (entries.Count >= DEFAULT_COUNT) break;

            entries.Add(new ScheduleFileEntry
            {
                Index = entries.Count,
                Enabled = true,
                TextContent = line,
            });
        }

        // Any remaining slots are blank, as in Load.
        while (entries.Count < DEFAULT_COUNT)
            entries.Add(new ScheduleFileEntry { Index = entries.Count });

        return entries;
    }

    /// <summary>기본값으로 생성</summary>
    private List<ScheduleFileEntry> CreateDefaults()
    {
        // Capacity is set to 256 up front because exactly that many entries are added.
        var entries = new List<ScheduleFileEntry>(DEFAULT_COUNT);
        for (int i = 0; i < DEFAULT_COUNT; i++)
            entries.Add(new ScheduleFileEntry { Index = i });
        return entries;
    }
}
