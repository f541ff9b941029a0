using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// 카테고리(두 글자 신규) 명령의 응답. <see cref="Parsed"/>는 패킷 그대로, 본문(Result+Data)이 JSON 객체면
/// <see cref="Json"/>에 원문과 최상위 필드를 담는다. 본문 앞의 쉼표(<c>H8,{…}</c>)는 건너뛴다.
/// </summary>
public sealed class AsciiCategoryResult
{
    public AsciiCategoryResult(AsciiParsedResponse parsed, bool isNetworkTransport)
    {
        Parsed = parsed;
        IsNetworkTransport = isNetworkTransport;
        // Result and Data are joined because the JSON body may start in either. Json stays null
        // when the body is not a JSON object.
        Json = AsciiJsonBody.TryParse(parsed.Result + parsed.Data);
    }

    public AsciiParsedResponse Parsed { get; }

    /// <summary>네트워크 링크(TCP/UDP/MQTT)의 응답인지 — 빈 응답의 뜻이 시리얼과 다르다(<see cref="DibdProtocol.Codec.AsciiAck"/>).</summary>
    public bool IsNetworkTransport { get; }

    public AsciiJsonBody? Json { get; }

    [MemberNotNullWhen(true, nameof(Json))]
    public bool IsJson => Json is not null;
}

/// <summary>JSON 응답 본문: 원문과 최상위 필드.</summary>
public sealed record AsciiJsonBody(string RawJson, IReadOnlyDictionary<string, JsonElement> Fields)
{
    public static AsciiJsonBody? TryParse(string? body)
    {
        // A null body becomes empty, and every leading comma is removed, so a ",{…}" body is still
        // detected.
        var s = (body ?? "").Trim().TrimStart(',').Trim();
        if (!s.StartsWith('{')) return null;
        try
        {
            using var doc = JsonDocument.Parse(s);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Values are cloned because JsonElements become unusable once the document is
            // disposed.
            var fields = doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
            return new AsciiJsonBody(s, fields);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
