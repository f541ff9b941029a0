// NorbeVik.Core example: feed recorded host frames to the virtual controller and save the board it shows.
// Usage: NorbeVik.Example <frames.txt> <eng.fnt> <kor.fnt> [width height] [out.ppm]
//   frames.txt: one DLE-framed HEX frame per line as hex digits (spaces allowed; '#' starts a comment).
using System.Globalization;
using DibdProtocol.Image;
using NorbeVik.Core;
using NorbeVik.Core.Rendering;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: NorbeVik.Example <frames.txt> <eng.fnt> <kor.fnt> [width height] [out.ppm]");
    return 2;
}
int width = args.Length > 4 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 128;
int height = args.Length > 4 ? int.Parse(args[4], CultureInfo.InvariantCulture) : 32;
string outPath = args.Length > 5 ? args[5] : "board.ppm";

var core = new VirtualControllerCore();
int lineNo = 0;
foreach (var raw in File.ReadLines(args[0]))
{
    lineNo++;
    string hex = raw.Split('#')[0].Replace(" ", "").Trim();
    if (hex.Length == 0) continue;
    ApplyResult result;
    try { result = core.ApplyHexFrame(Convert.FromHexString(hex)); }
    catch (FormatException ex) { result = ApplyResult.MalformedFrame(ex.Message); }
    var status = StatusFormatter.Apply(result);
    Console.WriteLine($"line {lineNo}: [{status.Kind}] {status.Text}");
}

var fonts = new FntRenderer();
fonts.LoadFonts(args[1], args[2]);
var snapshot = core.Snapshot();
var board = BoardRenderer.RenderAll(snapshot.Sections, new FontGroupRenderers(fonts), width, height);
Console.WriteLine($"sections {snapshot.Sections.Count}: {StatusFormatter.Render(board.GlobalError).Text}");
foreach (var (section, error) in board.SectionErrors)
    Console.WriteLine(StatusFormatter.RenderSectionWarn(section, error).Text);
if (board.GlobalError != RenderError.None) return 1;

using (var file = File.Create(outPath))
{
    file.Write(System.Text.Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n"));
    file.Write(RgbConverter.Rgb332ToRgb888(board.Rgb332));
}
Console.WriteLine($"wrote {outPath} ({width}x{height})");
return 0;
