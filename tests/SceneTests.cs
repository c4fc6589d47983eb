/*
 * Checks that Awake and Start alone create the root folder, take it as the treatments path and
 * hide the progress bar.
 */
using System.IO;
using Xunit;

public class SceneTests
{
    [Fact]
    public void AwakeAndStartPrepareThePatientApp()
    {
        string root = TestFolder.Make() + "/data/";
        Scene scene = new Scene(root, "", "bucket");

        Assert.True(Directory.Exists(root));
        Assert.Equal(root, scene.Manager.TreatmentsPathAddress);
        Assert.False(scene.Manager.ProgressBar.gameObject.activeSelf);
    }
}
