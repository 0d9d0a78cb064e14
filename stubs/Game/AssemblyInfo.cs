// Stand-in assembly attributes: lets the tests and the example start reach the stand-ins' internal members.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LanneRix.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LanneRix.Example")]
