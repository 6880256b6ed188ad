// The example host: loads the plug-ins from <game folder>/BepInEx/plugins (the host's own folder unless one
// is given), plays a short session and quits. The loader prints every log line and writes BepInEx/LogOutput.log.
using System;
using MeldaDexHost;

var session = new GameSession(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
session.StartLoader();
session.MainMenu();
session.LoadWorld();
session.Frames(180);
session.Quit();
