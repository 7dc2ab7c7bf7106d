using Xunit;
namespace Tia.Tests { public class Smoke { [Fact] public void Help() { Assert.Equal(0, Tia.Core.Program.Run(new[] { "--help" }, new System.IO.StringWriter(), true)); } } }
