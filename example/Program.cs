// The start: plays BepInEx's and Valheim's part on the stand-ins in stubs/. Usage: dotnet run --project example -- LANGUAGE TEXT...
using System;
using System.Linq;
using System.Threading;
using ValheimTraditionalChinese;

Localization.instance.SetupLanguage(args[0]);
var plugin = new Plugin();
plugin.SendMessage("Awake");
plugin.SendMessage("Start");
foreach (var text in args.Skip(1)) Console.WriteLine(Localization.instance.Localize(text));
while (plugin.IsInvoking("LogTranslationSelfCheck")) Thread.Sleep(100);
// Sent only once the delayed LogTranslationSelfCheck has finished, so the check is not cut off.
plugin.SendMessage("OnDestroy");
