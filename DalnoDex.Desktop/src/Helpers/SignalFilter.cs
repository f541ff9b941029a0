using DalnoDex.Desktop.Services;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Helpers;

/// <summary>시그널 6리스트 필터/랭크의 순수 로직 — 열 추출 · 매칭 · 이름 파싱 · 콤보 옵션.</summary>
public static class SignalFilter
{
    /// <summary>구동 모드 bcm — driver_ic 0~6 및 그 밖의 값.</summary>
    public const int BcmMode = 0;
    /// <summary>구동 모드 s_pwm — driver_ic 7·8.</summary>
    public const int SpwmMode = 1;
    /// <summary>구동 모드 epwm — driver_ic 9.</summary>
    public const int EpwmMode = 2;

    /// <summary>
    /// The name must start with a two-digit duty, "D-", an optional "P" plus digits, then "D" and
    /// one data digit. "09D-D4" gives duty 9 and data 4, and "09D-P12D2" gives 9 and 2. Only the
    /// start is anchored, so trailing text is ignored.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NameRegex = new(
        @"^(?<duty>[0-9]{2})D-(?:P[0-9]+)?D(?<data>[0-9])", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// 목록 이름(예 "09D-D4")에서 *이름만으로 확정되는* 값 2개만 꺼낸다 — 듀티비와 데이터 선.
    /// 나머지 영역은 시그널 문자열에만 있어 이름으로는 알 수 없다(추측 금지).
    /// </summary>
    public static NameHint? ParseName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var m = NameRegex.Match(name);
        // Both groups match digits only, so int.Parse cannot fail here.
        return m.Success ? new NameHint(int.Parse(m.Groups["duty"].Value), int.Parse(m.Groups["data"].Value)) : null;
    }

    /// <summary>
    /// ScanOptions 라벨 → 디코더 값. 알 수 없는 라벨은 null.
    /// </summary>
    private static int? ScanOptionToDecoder(string label) => label switch
    {
        "138 IC" => 1,
        "595 IC" => 3,
        "SUM2017TD IC" => 3,
        "L800" => 4,
        "NO IC" => 0,
        _ => null,
    };

    public static IReadOnlyList<Row> BuildRows()
    {
        // A row's position in DisplaySignalData.Signals becomes its CatalogIndex.
        var sigs = DisplaySignalData.Signals;
        var list = new List<Row>(sigs.Length);
        for (var i = 0; i < sigs.Length; i++)
        {
            var s = sigs[i];
            // A signal string whose header fails to parse gives a null Header, and the row counts
            // as unclassified.
            H2Header? header = H2PatternValidator.TryParseHeader(s.SignalString, out var parsed) ? parsed : null;
            // SortedSet drops duplicates and keeps candidates ascending. Header decoder 3 plus
            // labels "595 IC" and "138 IC" gives [1, 3].
            var decoders = new SortedSet<int>();
            if (header is { } h)
            {
                decoders.Add(h.Decoder);
            }

            // ScanOptions 라벨 중 디코더 값으로 매핑되는 것만 후보에 더한다.
            if (s.ScanOptions is { } opts)
            {
                foreach (var opt in opts)
                {
                    if (ScanOptionToDecoder(opt) is { } d)
                    {
                        decoders.Add(d);
                    }
                }
            }

            // Even an unclassified row can carry decoder candidates taken from its ScanOptions.
            list.Add(new Row(i, s.Name, s.SignalString, header, [.. decoders]));
        }

        return list;
    }

    /// <summary>
    /// driver_ic 값 → 구동 모드: 7·8 → s_pwm, 9 → epwm, 그 밖은 bcm.
    /// </summary>
    public static int DriveModeOf(int driverIc) => driverIc switch
    {
        7 or 8 => SpwmMode,
        9 => EpwmMode,
        _ => BcmMode,
    };

    /// <summary>드롭다운에 항상 넣는 값 집합 — 드라이버 IC(0–9)와 구동 모드(0–2). 그 밖의 차원은 없음.</summary>
    public static IEnumerable<int> KnownValues(Field field)
    {
        // DriverIc and DriveMode always offer every value, so a rank selection stays available
        // even when no row has that value.
        return field switch
        {
            Field.DriverIc => [0, 1, 2, 3, 4, 5, 6, 7, 8, 9],
            Field.DriveMode => [BcmMode, SpwmMode, EpwmMode],
            _ => [],
        };
    }

    /// <summary>행의 해당 차원 값. 미분류 행엔 없다(null).</summary>
    public static int? ValueOf(in Row row, Field field)
    {
        if (row.Header is not { } h)
        {
            return null;
        }

        // DriveMode is not stored in the header. It is derived from DriverIc each time.
        return field switch
        {
            Field.Scan => h.Scan,
            Field.DataLines => h.DataLines,
            Field.Decoder => h.Decoder,
            Field.ColorOrder => h.ColorOrder,
            Field.DriverIc => h.DriverIc,
            Field.PixelsPerLine => h.PixelsPerLine,
            Field.ModuleType => h.ModuleType,
            Field.DriveMode => DriveModeOf(h.DriverIc),
            _ => null,
        };
    }

    /// <summary>행들로부터 실제 나타나는 값(집합, 오름차순).</summary>
    public static IReadOnlyList<int> DistinctValues(IReadOnlyList<Row> rows, Field field)
    {
        var set = new SortedSet<int>();
        foreach (var r in rows)
        {
            // 디코더는 행의 후보 목록 전체를 모은다
            if (field == Field.Decoder)
            {
                // Decoder is the one field where unclassified rows still add values, because they
                // take part through DecoderChoices rather than ValueOf.
                foreach (var x in r.DecoderChoices)
                {
                    set.Add(x);
                }

                continue;
            }

            // ValueOf is null for unclassified rows, so those rows add nothing for the other
            // fields.
            if (ValueOf(in r, field) is { } v)
            {
                set.Add(v);
            }
        }

        return [.. set];
    }

    /// <summary>순위 축 — 패널 IC 와 구동 모드.</summary>
    public static bool IsRankAxis(Field field) => field is Field.DriverIc or Field.DriveMode;

    /// <summary>두 축 중 하나라도 비어 있지 않으면 순위 모드.</summary>
    public static bool HasRankCriteria(Options o) => o.DriverIcSet.Count > 0 || o.DriveModeSet.Count > 0;

    /// <summary>
    /// 순위 모드의 적중 판정 — 미분류 행은 적중이 아니다.
    /// </summary>
    public static bool IsRankHit(in Row r, Options o)
        => HasRankCriteria(o)
            && !r.IsUnclassified
            && Hit(o.DriverIcSet, ValueOf(in r, Field.DriverIc))
            && Hit(o.DriveModeSet, ValueOf(in r, Field.DriveMode));

    /// <summary>
    /// 순위 모드의 정렬 — 적중을 앞으로, 그 안에서는 스캔 값 내림차순.
    /// </summary>
    public static IReadOnlyList<Row> ApplyRanked(IReadOnlyList<Row> rows, Options options)
    {
        // Matches never checks the DriverIc and DriveMode sets, so the rank axes only reorder rows
        // and never remove them. OrderByDescending on a bool puts hits first, and unclassified
        // rows get Scan -1 so they sort last within their group. LINQ ordering is stable, so ties
        // keep catalog order.
        var hits = Apply(rows, options);
        var ranked = new List<Row>(hits.Count);
        ranked.AddRange(hits.OrderByDescending(r => IsRankHit(in r, options)).ThenByDescending(r => r.Header is { } h ? h.Scan : -1));
        return ranked.AsReadOnly();
    }

    /// <summary>조건에 맞는 행. 미분류 행은 차원을 가지지 않아 값 필터로는 제외되지 않는다.</summary>
    public static IReadOnlyList<Row> Apply(IReadOnlyList<Row> rows, Options options)
    {
        // With no conditions the same list instance is returned, not a new list.
        if (options.IsEmpty)
        {
            return rows;
        }

        var result = new List<Row>(rows.Count);
        foreach (var r in rows)
        {
            // Unclassified rows pass every filter, so they appear in every filtered result.
            if (r.IsUnclassified)
            {
                result.Add(r);
                continue;
            }

            if (Matches(in r, options))
            {
                result.Add(r);
            }
        }

        return result;
    }

    /// <summary>
    /// Rank-axis sets are deliberately not checked here; IsRankHit and ApplyRanked use them.
    /// </summary>
    private static bool Matches(in Row r, Options o)
    {
        if (!Hit(o.ScanSet, ValueOf(in r, Field.Scan)))
        {
            return false;
        }

        if (!Hit(o.DataLinesSet, ValueOf(in r, Field.DataLines)))
        {
            return false;
        }

        // 디코더는 후보 목록 중 하나라도 선택 집합에 있으면 통과
        if (o.DecoderSet.Count > 0 && !HitAny(r.DecoderChoices, o.DecoderSet))
        {
            return false;
        }

        if (!Hit(o.ColorOrderSet, ValueOf(in r, Field.ColorOrder)))
        {
            return false;
        }

        if (!Hit(o.PixelsPerLineSet, ValueOf(in r, Field.PixelsPerLine)))
        {
            return false;
        }

        if (!Hit(o.ModuleTypeSet, ValueOf(in r, Field.ModuleType)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// An empty set places no constraint. A null value passes only when the set is empty.
    /// </summary>
    private static bool Hit(HashSet<int> set, int? value)
        => set.Count == 0 || (value is int v && set.Contains(v));

    /// <summary>후보 중 하나라도 집합에 있으면 적중.</summary>
    private static bool HitAny(IReadOnlyList<int> choices, HashSet<int> set)
    {
        foreach (var c in choices)
        {
            if (set.Contains(c))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Scan pads to two digits, so 8 gives "1/8 (S08)". A value outside a field's table falls back
    /// to its letter prefix plus the number, e.g. Decoder 7 gives "T7".
    /// </summary>
    public static string Label(Field field, int value)
    {
        return field switch
        {
            Field.Scan => $"1/{value} (S{value:D2})",
            Field.DataLines => value switch { 1 => "단일 (D1)", 2 => "이중 (D2)", 4 => "4라인 (D4)", _ => $"D{value}" },
            Field.Decoder => value switch
            {
                0 => "없음 (T0)",
                1 => "74HC138 정방향 (T1)",
                2 => "74HC138 역방향 (T2)",
                3 => "74HC595 SUM2017TD (T3)",
                4 => "L800 (T4)",
                _ => $"T{value}",
            },
            Field.ColorOrder => value switch
            {
                0 => "RGB (C0 · 미설정)",
                1 => "R,G,B (C1)",
                2 => "R,B,G (C2)",
                3 => "G,R,B (C3)",
                4 => "B,R,G (C4)",
                5 => "G,B,R (C5)",
                6 => "B,G,R (C6)",
                _ => $"C{value}",
            },
            Field.DriverIc => value switch
            {
                0 => "bcm-표준 (I0)",
                1 => "bcm-fm6126a (I1)",
                2 => "bcm-fm6124 (I2)",
                3 => "bcm-icn2038s (I3)",
                4 => "bcm-mbi5153 (I4)",
                5 => "bcm-mbi5042 (I5)",
                6 => "bcm-icn2053 (I6)",
                7 => "s_pwm-sm16380sa (I7)",
                8 => "s_pwm-it1504 (I8)",
                9 => "epwm-fm6363c (I9)",
                _ => $"I{value}",
            },
            Field.PixelsPerLine => $"{value}px/라인 (W{value})",
            Field.ModuleType => value == 0 ? "표준 HUB75 (P0)" : $"비표준 (P{value})",
            Field.DriveMode => value switch
            {
                SpwmMode => "s_pwm (I7·I8)",
                EpwmMode => "epwm (I9)",
                _ => "bcm (I0~I6)",
            },
            _ => value.ToString(),
        };
    }

    /// <summary>콤보 항목 — 검색 조건 없이 값 라벨만.</summary>
    public static IReadOnlyList<ComboItem> BuildOptions(IReadOnlyList<Row> rows, Field field)
        => BuildOptions(rows, field, null, null);

    /// <summary>콤보 항목 — 맨 앞 "전체", 이어서 목록 값 ∪ 고정값 ∪ keep(오름차순).</summary>
    /// <param name="options">현행 검색식 — 있으면 각 항목 라벨에 *이 값으로 좁혀지는* 건수를 붙인다.
    /// 값은 *그 차원만* 풀어둔 나머지 검색식 아래에서의 건수다.</param>
    /// <param name="keep">목록에 없어도 항목으로 보존할 값.</param>
    public static IReadOnlyList<ComboItem> BuildOptions(IReadOnlyList<Row> rows, Field field, Options? options, int? keep)
    {
        // The items are the values present in rows, plus keep, plus KnownValues. A current
        // selection therefore stays in the combo even after the list no longer contains it.
        var set = new SortedSet<int>(DistinctValues(rows, field));
        if (keep is { } k)
        {
            set.Add(k);
        }

        foreach (var v in KnownValues(field))
        {
            set.Add(v);
        }

        // The counts for a field use the other fields' conditions only. With Scan 16 and DataLines
        // 2 selected, the Scan combo counts rows under DataLines 2 alone, so each number is what
        // picking that item would give.
        var narrowed = options is null ? rows : Apply(rows, Without(options, field));
        // The leading "전체" item carries an empty value string, which is how "no selection" is told
        // apart from a number.
        var items = new List<ComboItem> { new("", "전체") };
        foreach (var v in set)
        {
            var count = CountMatching(narrowed, field, v);
            var label = options is null ? Label(field, v) : $"{Label(field, v)} · {count}";
            items.Add(new ComboItem(v.ToString(), label));
        }

        return items;
    }

    /// <summary>목록에서 이 값을 가진 행의 건수 — 디코더는 후보 목록에 값이 있는 행을 센다.</summary>
    private static int CountMatching(IReadOnlyList<Row> pool, Field field, int value)
    {
        var count = 0;
        foreach (var r in pool)
        {
            if (field == Field.Decoder)
            {
                // A row is counted under each of its decoder candidates, so a row with [1, 3] adds
                // to both 1 and 3.
                if (r.DecoderChoices.Contains(value))
                {
                    count++;
                }

                continue;
            }

            // The comparison is nullable, so unclassified rows (null) never match and are never
            // counted for non-decoder fields.
            if (ValueOf(in r, field) == value)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>해당 차원의 선택을 빼고 남은 조건 — 그 차원의 항목 건수는 다른 조건만으로 정해진다.</summary>
    private static Options Without(Options o, Field field)
    {
        // This builds a new Options, so the caller's selection sets are not changed.
        var result = new Options();
        foreach (Field f in Enum.GetValues<Field>())
        {
            if (f == field)
            {
                continue;
            }

            foreach (var v in o.SetOf(f))
            {
                result.SetOf(f).Add(v);
            }
        }

        return result;
    }

    /// <summary>표시 순서용 — 차원의 전체 값(고정값 ∪ 목록에 실제 나타난 값, 오름차순).</summary>
    public static IReadOnlyList<int> AllValues(IReadOnlyList<Row> rows, Field field)
    {
        var set = new SortedSet<int>(DistinctValues(rows, field));
        foreach (var v in KnownValues(field))
        {
            set.Add(v);
        }

        return [.. set];
    }

    /// <summary>차원의 모든 값 각각을 *그 조건 + 그 값* 으로 모을 때의 건수.</summary>
    public static IReadOnlyDictionary<int, int> CountsUnder(IReadOnlyList<Row> rows, Field field, Options options)
    {
        // These counts follow the same rule as the combo labels: the field's own selection is
        // removed and the other conditions stay.
        var baseRows = Apply(rows, Without(options, field));
        var counts = new Dictionary<int, int>();
        foreach (var v in AllValues(rows, field))
        {
            counts[v] = CountMatching(baseRows, field, v);
        }

        return counts;
    }

    /// <summary>
    /// KnownValues are not included here, so DriverIc can be degenerate even though its combo
    /// always lists 10 values.
    /// </summary>
    public static bool IsDegenerate(IReadOnlyList<Row> rows, Field field) => DistinctValues(rows, field).Count <= 1;

    /// <summary>
    /// 이름에서 확정 가능한 2개 — 듀티비(duty)·데이터 선(data).
    /// </summary>
    public readonly record struct NameHint(int Duty, int DataLines);

    /// <summary>시그널 1행의 파싱 결과. IsUnclassified = 헤더를 해석하지 못한 행.</summary>
    public readonly record struct Row(
        int CatalogIndex,
        string Name,
        string SignalString,
        H2Header? Header,
        IReadOnlyList<int> DecoderChoices)
    {
        /// <summary>
        /// Everything field-related keys off a missing header, not off the name.
        /// </summary>
        public bool IsUnclassified => Header is null;
    }

    /// <summary>
    /// Without walks every member of this enum. A new field also needs a set in Options and an arm
    /// in SetOf, or SetOf's default arm sends it to DriveModeSet.
    /// </summary>
    public enum Field
    {
        Scan,
        DataLines,
        Decoder,
        ColorOrder,
        DriverIc,
        PixelsPerLine,
        ModuleType,
        DriveMode,
    }

    /// <summary>차원별 조건 — 빈 집합 = 무시.</summary>
    public sealed class Options
    {
        /// <summary>차원별 선택 집합 — 비어 있으면 그 차원은 무시. 여러 개면 그중 하나(OR).</summary>
        public HashSet<int> ScanSet { get; } = [];
        public HashSet<int> DataLinesSet { get; } = [];
        public HashSet<int> DecoderSet { get; } = [];
        public HashSet<int> ColorOrderSet { get; } = [];
        public HashSet<int> DriverIcSet { get; } = [];
        public HashSet<int> PixelsPerLineSet { get; } = [];
        public HashSet<int> ModuleTypeSet { get; } = [];
        public HashSet<int> DriveModeSet { get; } = [];

        /// <summary>
        /// These single-value views read a value only when exactly one item is selected. Setting
        /// one replaces the whole set, and setting null clears it.
        /// </summary>
        public int? Scan { get => Only(ScanSet); set => Replace(ScanSet, value); }
        public int? DataLines { get => Only(DataLinesSet); set => Replace(DataLinesSet, value); }
        public int? Decoder { get => Only(DecoderSet); set => Replace(DecoderSet, value); }
        public int? ColorOrder { get => Only(ColorOrderSet); set => Replace(ColorOrderSet, value); }
        public int? DriverIc { get => Only(DriverIcSet); set => Replace(DriverIcSet, value); }
        public int? PixelsPerLine { get => Only(PixelsPerLineSet); set => Replace(PixelsPerLineSet, value); }
        public int? ModuleType { get => Only(ModuleTypeSet); set => Replace(ModuleTypeSet, value); }
        public int? DriveMode { get => Only(DriveModeSet); set => Replace(DriveModeSet, value); }

        /// <summary>
        /// Every selection set must be listed here; a set left out would make Apply skip filtering
        /// when that set is the only one with values.
        /// </summary>
        public bool IsEmpty => ScanSet.Count == 0 && DataLinesSet.Count == 0 && DecoderSet.Count == 0
                               && ColorOrderSet.Count == 0 && DriverIcSet.Count == 0 && PixelsPerLineSet.Count == 0
                               && ModuleTypeSet.Count == 0 && DriveModeSet.Count == 0;

        /// <summary>
        /// Unknown fields fall through to DriveModeSet.
        /// </summary>
        public HashSet<int> SetOf(Field field) => field switch
        {
            Field.Scan => ScanSet,
            Field.DataLines => DataLinesSet,
            Field.Decoder => DecoderSet,
            Field.ColorOrder => ColorOrderSet,
            Field.DriverIc => DriverIcSet,
            Field.PixelsPerLine => PixelsPerLineSet,
            Field.ModuleType => ModuleTypeSet,
            _ => DriveModeSet,
        };

        private static int? Only(HashSet<int> s) => s.Count == 1 ? s.First() : null;   // 단일값일 때만 값을 돌려준다

        private static void Replace(HashSet<int> s, int? v)
        {
            s.Clear();
            if (v is int x)
            {
                s.Add(x);
            }
        }
    }
}
