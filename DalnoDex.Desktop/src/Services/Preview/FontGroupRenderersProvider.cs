using System;
using System.IO;
using DalnoDex.Desktop.ViewModels;
using NorbeVik.Core.Rendering;
using DibdProtocol.Image;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// Settings 폰트 슬롯(<see cref="FontGroup.Slots"/>)에서 <see cref="FontGroupRenderers"/>를 빌드한다.
/// 호스트가 SettingsViewModel에 접근하지 않도록 어댑터 역할. 폰트 교체는 host가 <see cref="Reload"/>를 호출.
/// 영어/한글 파일이 빠지면 <see cref="Current"/>는 null이고 <see cref="LoadError"/>에 원인이 기록된다.
/// </summary>
public sealed class FontGroupRenderersProvider
{
    private readonly SettingsViewModel _settingsVm;

    public FontGroupRenderers? Current { get; private set; }
    public string? LoadError { get; private set; }

    public FontGroupRenderersProvider(SettingsViewModel settingsVm)
    {
        _settingsVm = settingsVm;
        // Loading in the constructor means Current and LoadError are already set when the host
        // first reads them.
        Reload();
    }

    public void Reload()
    {
        try
        {
            var fontVm = _settingsVm.FontVm;
            // 영문/한글 파일(슬롯 0)이 유일한 필수 자산.
            var group0 = LoadFntRenderer(fontVm.Groups[0]);
            // A "none" type or a missing file in either slot of group 0 both end here, with the
            // same message.
            if (group0 is null)
            {
                LoadError = "폰트그룹1 영어/한글 슬롯이 비어 있습니다 — 폰트 전송 설정을 확인하세요.";
                Current = null;
                return;
            }

            // 영문/한글 외 슬롯에서는 '없음'(TypeOptions 마지막 항목)이면 파일을 요구/읽지 않는다.
            var group1 = fontVm.Groups[1].IsEnabled ? LoadFntRenderer(fontVm.Groups[1]) : null;
            var group2 = fontVm.Groups[2].IsEnabled ? LoadFntRenderer(fontVm.Groups[2]) : null;
            var group3 = fontVm.Groups[3].IsEnabled ? LoadFntRenderer(fontVm.Groups[3]) : null;

            Current = new FontGroupRenderers(group0, group1, group2, group3);
            LoadError = null;
        }
        catch (Exception ex)
        {
            // Any read or LoadFonts failure leaves Current null, never the previously built
            // renderer.
            LoadError = $"폰트 로드 실패: {ex.GetType().Name}: {ex.Message}";
            Current = null;
        }
    }

    private static FntRenderer? LoadFntRenderer(FontGroup group)
    {
        var slot0 = group.Slots[0];
        var slot1 = group.Slots[1];
        // '없음' = 마지막 TypeOptions. 파일을 읽지 않는다.
        if (slot0.TypeIndex == slot0.TypeOptions.Length - 1) return null; // 영문
        if (slot1.TypeIndex == slot1.TypeOptions.Length - 1) return null; // 한글
        // 경로가 비었거나 파일이 없으면 던지지 않고 null — Reload()가 완전한 메시지를 만든다.
        // (존재하지 않는 경로를 File.ReadAllBytes에 넘기면 파일명이 빠진 DirectoryNotFoundException이 된다.)
        if (string.IsNullOrEmpty(slot0.FilePath) || !File.Exists(slot0.FilePath)) return null;
        if (string.IsNullOrEmpty(slot1.FilePath) || !File.Exists(slot1.FilePath)) return null;
        // Both files are read before the renderer is built, so a read error throws before
        // LoadFonts runs.
        var engData = File.ReadAllBytes(slot0.FilePath);
        var hanData = File.ReadAllBytes(slot1.FilePath);
        var renderer = new FntRenderer();
        renderer.LoadFonts(engData, hanData);
        return renderer;
    }
}
