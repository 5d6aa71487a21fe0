using AskaFriend.Services;
using Xunit;

namespace AskaFriend.Tests;

public class GameDetectorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("aska").FullName;
    private readonly GameDetector _detector = new();

    public void Dispose() => Directory.Delete(_dir, true);

    // The same settings as MainWindow.DetectGame; the registry look-ups answer nothing here.
    private static GameDetectionConfig Config(params string[] manualPaths) => new()
    {
        SteamAppId = "1898300",
        ExeName = "Aska.exe",
        DataFolder = "Aska_Data",
        ManualPaths = manualPaths.ToList()
    };

    [Fact]
    public void Finds_a_configured_path_after_expanding_its_variables()
    {
        var game = Directory.CreateDirectory(Path.Combine(_dir, "ASKA")).FullName;
        File.WriteAllText(Path.Combine(game, "Aska.exe"), "");
        Environment.SetEnvironmentVariable("ASKA_TEST_ROOT", _dir);

        var result = _detector.DetectGame(Config(Path.Combine(_dir, "missing"), Path.Combine("%ASKA_TEST_ROOT%", "ASKA")));

        Assert.Equal(new GameDetector.DetectionResult(true, game, "Config"), result);
    }

    [Fact]
    public void Reports_not_found_when_no_place_holds_the_game()
    {
        var result = _detector.DetectGame(Config(Path.Combine(_dir, "missing"), _dir));

        Assert.Equal(new GameDetector.DetectionResult(false, null, "Not found"), result);
    }

    [Theory]
    [InlineData("Aska.exe", null, true)]
    [InlineData(null, "Aska_Data", true)]
    [InlineData("Game.exe", "Game_Data", true)]
    [InlineData("Other.exe", "Game_Data", false)]
    public void Accepts_a_folder_by_one_of_three_signs(string? file, string? folder, bool expected)
    {
        if (file != null) File.WriteAllText(Path.Combine(_dir, file), "");
        if (folder != null) Directory.CreateDirectory(Path.Combine(_dir, folder));

        Assert.Equal(expected, _detector.VerifyGamePath(_dir, "Aska.exe"));
    }
}
