/*
 * Checks that ControlCenterSettings.Read fills its properties from an XML file. The checks cover
 * the example share file placed beside the test assembly, a missing or malformed file in the test
 * directory, and a second Read after the file has been edited. For a good file the error number is
 * 0. For a bad file it is nonzero and comes with a message.
 */
using System;
using System.IO;
using X3000_ControlCenterCommon;
using Xunit;

namespace X3000ControlCenter.Tests
{
    public class CommonTests : TempDirectoryTests
    {
        /// <summary>
        /// The example file must be copied to the test output folder, because it is looked up in
        /// AppContext.BaseDirectory.
        /// </summary>
        private string exampleShareFile() => Path.Combine(AppContext.BaseDirectory, "X3000ControlCenter.xml");

        [Fact]
        public void Read_ExampleShareFile_FillsEveryValue()
        {
            var settings = new ControlCenterSettings(exampleShareFile());
            settings.Read();

            Assert.Equal(0, settings.ErrorNumber);
            Assert.Equal("Musterfiliale", settings.Lizenzname);
            Assert.Equal(@"D:\X3000", settings.Kassenverzeichnis);
            Assert.Equal(@"\\KASSENSERVER\X3000", settings.Freigabeverzeichnis);
            Assert.Equal(@"D:\X3000", settings.PRSTARTDirectory);
            Assert.Equal("2000", settings.DelayMs);
            Assert.Equal("5000", settings.DelayStartMs);
            Assert.False(settings.Fullscreen);
            Assert.True(settings.WKCSetup);
            var machine = Assert.Single(settings.MachineItems);
            Assert.Equal("KASSE01", machine.Name);
            Assert.True(machine.IsChecked);
            // The modules must come back in file order, 001 before 002.
            Assert.Equal(new[] { "001", "002" }, settings.ModulItems.ConvertAll(m => m.WsNr));
            Assert.All(settings.ModulItems, m => Assert.Equal(ModulTyp.KASSE, m.ModulTyp));
            Assert.All(settings.ModulItems, m => Assert.Equal("KASSE01", m.MachineName));
            var app = Assert.Single(settings.CustomAppItems);
            Assert.Equal("Kundendisplay", app.Name);
            Assert.Equal("KASSE01", app.HostName);
            Assert.True(app.IsActive);
            Assert.Equal(CustomAppType.Application, app.Type);
            Assert.Equal(@"C:\Kundendisplay\Kundendisplay.exe", app.FilePath);
        }

        /// <summary>
        /// With null, no file is written, so Read meets a missing file. The second case is XML cut
        /// off inside an element.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("<ControlCenterSettings><Lizenzname>")]
        public void Read_MissingOrMalformedFile_LeavesErrorWithReason(string content)
        {
            string file = Path.Combine(_dir, "X3000ControlCenter.xml");
            if (content != null)
                File.WriteAllText(file, content);

            var settings = new ControlCenterSettings(file);
            settings.Read();

            // Only the fact of an error and a message are checked, not a particular number.
            Assert.NotEqual(0, settings.ErrorNumber);
            Assert.False(string.IsNullOrEmpty(settings.ErrorMessage));
        }

        [Fact]
        public void Read_AfterTheFileChanged_UpdatesTheSameObject()
        {
            string file = Path.Combine(_dir, "X3000ControlCenter.xml");
            File.Copy(exampleShareFile(), file);
            var settings = new ControlCenterSettings(file);
            settings.Read();

            // The edit relies on the example containing exactly "<DelayMs>2000</DelayMs>" and
            // "<WsNr>002</WsNr>". If it did not, Replace would change nothing and the assertions
            // below would fail.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<DelayMs>2000</DelayMs>", "<DelayMs>500</DelayMs>").Replace("<WsNr>002</WsNr>", "<WsNr>003</WsNr>"));
            settings.Read();

            Assert.Equal(0, settings.ErrorNumber);
            Assert.Equal("500", settings.DelayMs);
            // The second module changes from 002 to 003, which shows that the second Read
            // refreshes the lists of the same object.
            Assert.Equal("003", settings.ModulItems[1].WsNr);
        }
    }
}
