/*
 * Each test gets its own model name, writes that model's capability table (pd) and default
 * settings (default) under pd/<model>, and removes them and configs/<model>.cfg afterwards. The
 * tests load the model with ConfigLoader.Load and then check what ConfigManager and
 * PdManager.Instance report from those files.
 */
using System;
using System.IO;
using LitJson;
using Toolkit.DeviceManager;
using Xunit;

namespace Toolkit.Tests
{
    /// <summary>
    /// ConfigLoader, ConfigManager and PdManager on a model's files written under the working
    /// folder.
    /// </summary>
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// Format N gives 32 hex digits without hyphens, so each test, run on its own instance,
        /// gets its own folder and .cfg name.
        /// </summary>
        readonly string _strModel = "Model" + Guid.NewGuid().ToString("N");

        public ConfigTests()
        {
            Directory.CreateDirectory("pd/" + _strModel);
            File.WriteAllText("pd/" + _strModel + "/pd", "{\"Lens\":{\"IrisType\":\"dc\",\"IrisRange\":[0,100],\"ZoomRange\":[1,30],\"FocusRange\":[5]}}");
            File.WriteAllText("pd/" + _strModel + "/default", "{\"Encode\":{\"Fps\":25}}");
        }

        public void Dispose()
        {
            Directory.Delete("pd/" + _strModel, true);
            // File.Delete does not throw for an absent file, as after tests that never call
            // setConfig.
            File.Delete("configs/" + _strModel + ".cfg");
        }

        [Fact]
        public void SetConfigWritesTheFileAndRestoreTakesTheDefault()
        {
            Assert.True(ConfigLoader.Load(_strModel));
            ConfigManager mgr = ConfigManager.Instance;
            // Before any setConfig, Encode is not found even though the default file holds it.
            Assert.False(mgr.getConfig("Encode", out JsonData table));

            Assert.True(mgr.setConfig("Encode", JsonMapper.ToObject("{\"Fps\":30}")));
            // The file is written at once, in compact form.
            Assert.Equal("{\"Encode\":{\"Fps\":30}}", File.ReadAllText("configs/" + _strModel + ".cfg"));
            Assert.True(mgr.restore("Encode"));
            Assert.True(mgr.getConfig("Encode", out table));
            // restore put back the default's 25 in place of 30.
            Assert.Equal(25, table["Fps"].ValueAsInt());

            // "All" sets each sub-table from its own entry
            Assert.True(mgr.setConfig("All", JsonMapper.ToObject("{\"Encode\":{\"Fps\":15},\"Audio.[]\":{\"On\":true}}")));
            Assert.True(mgr.getConfig("Encode", out table));
            Assert.Equal(15, table["Fps"].ValueAsInt());
            Assert.True(mgr.getConfig("Audio", out table));
            Assert.True(table["On"].ValueAsBoolean());
            Assert.False(mgr.getConfig("Video", out table));
        }

        [Fact]
        public void LoadFailsWithoutTheCapabilityTable()
        {
            Assert.False(ConfigLoader.Load("Missing" + _strModel));
        }

        [Fact]
        public void PdManagerReadsRangesAndIris()
        {
            Assert.True(ConfigLoader.Load(_strModel));
            PdManager pd = PdManager.Instance;

            Assert.Equal((1, 30), (pd.ZoomRange.v0, pd.ZoomRange.v1));
            // a range that is not two values reads as 0, 0
            Assert.Equal((0, 0), (pd.FocusRange.v0, pd.FocusRange.v1));
            Assert.Equal(E_IrisType.DC, pd.IrisType);

            pd.IrisRangeChecked = new TwoValue { v0 = 0, v1 = 10 };
            // Expected: 57 of IrisRange 0..100, scaled to 0..10, is 5.7 and is given as 5; 150 is
            // past the range and gives 10; the other way, 10 gives 100 and 6 gives 60.
            Assert.Equal(5, pd.IrisConvert(57, true));
            Assert.Equal(10, pd.IrisConvert(150, true));
            Assert.Equal(100, pd.IrisConvert(10, false));
            Assert.Equal(60, pd.IrisConvert(6, false));
        }

        [Fact]
        public void IrisTypeFallsBackToHall()
        {
            File.WriteAllText("pd/" + _strModel + "/pd", "{\"Lens\":{\"IrisType\":\"Motor\"}}");
            Assert.True(ConfigLoader.Load(_strModel));
            Assert.Equal(E_IrisType.Hall, PdManager.Instance.IrisType);
        }
    }
}
