/*
 * Checks AlvavikLogger against a real log file. Each test gets its own temp folder, names it as
 * DataFiles under HKCU Software\Alvavik through RegistryScope, and reads Alvavik.log back as
 * UTF-16. Dispose restores the registry, then deletes the folder if anything created it.
 */
namespace Tests;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using SelleTra;
using Xunit;

/// <summary>
/// Each test points HKCU Software\Alvavik DataFiles at a folder of its own.
/// </summary>
public class AlvavikLoggerTests : IDisposable
{
    /// <summary>
    /// The Guid in the name keeps repeated or parallel runs from sharing one log.
    /// </summary>
    private readonly string m_dataFiles = Path.Combine(Path.GetTempPath(), "AlvavikLoggerTests-" + Guid.NewGuid().ToString("N"));
    private readonly RegistryScope m_registry = new RegistryScope();

    public AlvavikLoggerTests()
    {
        m_registry.Set(Registry.CurrentUser, @"Software\Alvavik", "DataFiles", m_dataFiles);
    }

    private string LogFile => Path.Combine(m_dataFiles, "Alvavik.log");

    public void Dispose()
    {
        m_registry.Dispose();
        if (Directory.Exists(m_dataFiles))
        {
            Directory.Delete(m_dataFiles, true);
        }
    }

    [Fact]
    public void WriteAppendsALabelledUtf16LineToTheDataFilesLogButNotADebugLine()
    {
        AlvavikLogger.Write(Level.Debug, "not in the file");
        AlvavikLogger.Write(Level.DebugToLog, "in the file");

        string log = File.ReadAllText(LogFile, Encoding.Unicode);
        // The pattern is anchored at both ends, so the Debug line must be absent and the file must
        // hold exactly one timestamped line labelled SelleTra with a dotted version.
        Assert.Matches(@"^\[\d\d/\w{3}/\d{4} \d\d:\d\d:\d\d\.\d{4}\] SelleTra-[\d.]+: in the file" + Environment.NewLine + "$", log);
    }

    [Fact]
    public void WriteExceptionLogsTheExceptionAndItsInnerMessagesAsXml()
    {
        AlvavikLogger.WriteException(Level.Exception, "hint", new InvalidOperationException("outer", new ArgumentException("inner", new FormatException("innermost"))));

        string log = File.ReadAllText(LogFile, Encoding.Unicode);
        // Both stack traces are NULL because the exceptions were never thrown; the check stops at
        // the innermost message, so whatever follows it is not checked.
        Assert.Contains("<Exception><DescriptionHint>hint</DescriptionHint><Level>Exception</Level><Message>outer</Message><Type>InvalidOperationException</Type><StackTrace>NULL</StackTrace><InnerMessage>inner</InnerMessage><InnerStackTrace>NULL</InnerStackTrace><InnerInnerMessage>innermost</InnerInnerMessage>", log);
    }

    [Theory]
    [InlineData(500000, true)]
    [InlineData(500001, false)]
    public void PastTheCapNewLinesAreDropped(int size, bool written)
    {
        Directory.CreateDirectory(m_dataFiles);
        // A zero-filled file of exactly size bytes: at 500000 bytes a new line is still appended,
        // and at 500001 bytes it is not.
        File.WriteAllBytes(LogFile, new byte[size]);

        AlvavikLogger.Write(Level.Exception, "line");

        Assert.Equal(written, new FileInfo(LogFile).Length > size);
    }

    [Fact]
    public void SerializeDictionarySkipsOversizedValuesAndWritesNullAsNULL()
    {
        // The 200001-character value is left out entirely, while null is written as the text NULL.
        Dictionary<string, string> values = new Dictionary<string, string> { { "Big", new string('x', 200001) }, { "Small", "s" }, { "Missing", null } };

        Assert.Equal("<Exception><Small>s</Small><Missing>NULL</Missing></Exception>", AlvavikLogger.SerializeDictionary(values));
        Assert.Null(AlvavikLogger.SerializeDictionary(null));
    }
}
