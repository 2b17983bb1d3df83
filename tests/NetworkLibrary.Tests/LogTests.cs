/*
 * Tests the static Log. The constructor sends every printed line into a queue through SetInvoke,
 * and Dispose removes that hook and restores LEVEL_5. The tests cover writing a log file in the
 * current directory, level filtering with Log, Warn and Error tags, and the packet printers on
 * Client.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NetworkLibrary.Login;
using NetworkLibrary.Server;
using Xunit;

namespace NetworkLibrary.Tests
{
	// Log는 static이라 이 클래스의 테스트는 차례로 돈다.
	public class LogTests : IDisposable
	{
		/// <summary>
		/// Concurrent because lines may be printed from threads other than the test's.
		/// </summary>
		ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

		public LogTests()
		{
			// Each formatted line goes to Enqueue, where the assertions read it.
			Log.SetInvoke(lines.Enqueue);
		}

		public void Dispose()
		{
			// Log is static, so the hook and the level are undone for the next test.
			Log.SetInvoke(null);
			Log.SetLogLevel(eLogLevel.LEVEL_5);
		}

		[Fact]
		public void StartLogProcessWritesToAFileInTheCurrentDirectory()
		{
			string dir = Directory.CreateTempSubdirectory().FullName;
			string cwd = Directory.GetCurrentDirectory();
			// StartLogProcess creates its file in the current directory, so this points it at an
			// empty temporary one.
			Directory.SetCurrentDirectory(dir);
			try
			{
				Log.StartLogProcess();
				Log.PrintLog("to the file");

				// Exactly one .log file must appear.
				string file = Assert.Single(Directory.GetFiles(dir, "*.log"));
				// The write may land later, so the file is polled for up to 5000 ms.
				Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(file).Contains("to the file"), 5000));
			}
			finally
			{
				// Logging to the file is turned off before the directory is deleted.
				Log.SetWriteLog(false);
				Directory.SetCurrentDirectory(cwd);
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void LevelFilterAndTags()
		{
			// With LEVEL_2, levels 1 and 2 print and levels 3 to 5 are dropped.
			Log.SetLogLevel(eLogLevel.LEVEL_2);
			Log.PrintLog("log in level", eLogLevel.LEVEL_1);
			Log.PrintWarn("warn in level", eLogLevel.LEVEL_2);
			Log.PrintError("error in level", eLogLevel.LEVEL_2);
			Log.PrintLog("log above level", eLogLevel.LEVEL_3);
			Log.PrintWarn("warn above level", eLogLevel.LEVEL_4);
			Log.PrintError("error above level", eLogLevel.LEVEL_5);

			// Lines start with the kind tag and a tab and end with " : " and the message.
			Assert.Contains(lines, l => l.StartsWith("Log\t") && l.EndsWith(" : log in level"));
			Assert.Contains(lines, l => l.StartsWith("Warn\t") && l.EndsWith(" : warn in level"));
			Assert.Contains(lines, l => l.StartsWith("Error\t") && l.EndsWith(" : error in level"));
			Assert.DoesNotContain(lines, l => l.Contains("above level"));
		}

		[Fact]
		public void PacketPrintersWriteCodesAndBytes()
		{
			var util = new LoginPacket();
			var client = new Client(util, "127.0.0.1", 0, "printer");
			var reply = new LoginPacket.PKS_SC_REQ_LOGIN();
			// The expected data field is the hex of the packet's full byte buffer.
			string hex = Client.ConvertToHexString(util.ConvertToByteBuff(reply));

			client.PrintPacketInfo("info", reply);
			// A login reply is printed with sup 0 and sub 1.
			Assert.Contains(lines, l => l.Contains("info [len:") && l.Contains("[sup:0] [sub:1]") && l.Contains("[data:" + hex + "]"));

			// OutputDebugPacket writes through Trace, so a listener captures its text.
			var listener = new StringWriterTraceListener();
			Trace.Listeners.Add(listener);
			try
			{
				client.OutputDebugPacket("debug", reply);
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
			Assert.Contains("debug [len:", listener.Text);
			// The debug form also shows the version and the error field.
			Assert.Contains("[sup:0] [sub:1] [ver:1] [err:0] [data:" + hex + "]", listener.Text);
		}

		class StringWriterTraceListener : TraceListener
		{
			public string Text = "";
			public override void Write(string message) { Text += message; }
			public override void WriteLine(string message) { Text += message + "\n"; }
		}
	}
}
