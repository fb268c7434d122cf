// The start of the Bridge app off the phone: the host's part and no more. It installs the
// platform stand-in, points the app at its web service (first argument), creates the App, and
// prints each page that comes on top; the dialogs print themselves.
using System;
using System.Threading;
using Bridge;
using Bridge.Helpers;

FormsHost.Host.Init();
if (args.Length > 0) Globals.BASE_URL = args[0].TrimEnd('/');
var app = new App();

FormsHost.Host.Show(app, page => Console.WriteLine($"[page] {page?.GetType().Name}"));
Thread.Sleep(Timeout.Infinite);
