namespace DraneRa;

internal sealed partial class MainWindow
{
    public Task ExerciseFinderAsync(FinderFixture first, FinderFixture second, string directory) => throw new NotImplementedException();

    public Task ExerciseTrayAsync(FinderFixture first, FinderFixture second, string directory) => throw new NotImplementedException();
}
