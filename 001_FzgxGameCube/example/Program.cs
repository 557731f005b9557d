// Prints a disc image's game id, title and files; an RVZ, WIA or GCZ image is converted to an ISO beside it first.
using Fzgx.GameCube.Disc;

string image = args[0];
if (DolphinToolConverter.NeedsConversion(image))
{
    string iso = Path.ChangeExtension(image, ".iso");
    await new DolphinToolConverter("/usr/games/dolphin-tool").ConvertAsync(image, iso);
    image = iso;
}

using GcmDisc disc = GcmDisc.Open(image);
Console.WriteLine($"{disc.GameId} {disc.Title}");
foreach (DiscFile file in disc.Files)
{
    Console.WriteLine($"{file.Path} {file.Length}");
}
