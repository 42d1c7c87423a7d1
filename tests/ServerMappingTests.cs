using X3000ControlCenterClient.Model.Extras;
using Xunit;

namespace X3000ControlCenter.Tests
{
    /// <summary>
    /// The client's ServerMapping (src/Model/Extras, compiled into this project): mapping.bat keeps an
    /// inactive mapping behind "rem ", and ExtrasViewModel writes CommandText back after IsActive changed.
    /// </summary>
    public class ServerMappingTests
    {
        private const string LINE = @"net use X: \\SERVER\X3000 /user:""kasse"" geheim /persistent:yes";

        [Fact]
        public void IsActive_PutsTheRemPrefixOnCommandText_AndTakesItOff()
        {
            // As ExtrasViewModel.readMapping reads an inactive line from mapping.bat.
            var mapping = new ServerMapping { IsActive = true, CommandText = "rem " + LINE };
            mapping.IsActive = false;
            Assert.Equal("rem " + LINE, mapping.CommandText);

            // runServerMapping activates the mapping before it runs CommandText.
            mapping.IsActive = true;
            Assert.Equal(LINE, mapping.CommandText);

            mapping.IsActive = false;
            Assert.Equal("rem " + LINE, mapping.CommandText);
        }
    }
}
