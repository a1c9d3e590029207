/*
 * Feeds WindowsServiceHelper.ParseState the text printed by the Windows sc query command and
 * checks the BridgeServiceState it returns. Normal answers are built from one template with a
 * different STATE line. Error answers carry no STATE line: only failure 1060 maps to NotInstalled,
 * while any other failure or an empty answer maps to Unknown.
 */
using CYLATOR.TerminalBridge.Manager;

namespace Manager.Tests;

public class WindowsServiceHelperTests
{
    /// <summary>
    /// string.Format fills {0} with a code and name such as "4  RUNNING"; the rest of the text has
    /// no braces, so the format cannot fail.
    /// </summary>
    private const string QueryAnswer = """

        SERVICE_NAME: CYLATOR Terminal Bridge
                TYPE               : 10  WIN32_OWN_PROCESS
                STATE              : {0}
                                        (STOPPABLE, NOT_PAUSABLE, ACCEPTS_SHUTDOWN)
                WIN32_EXIT_CODE    : 0  (0x0)
                SERVICE_EXIT_CODE  : 0  (0x0)
                CHECKPOINT         : 0x0
                WAIT_HINT          : 0x0
        """;

    [Theory]
    [InlineData("4  RUNNING", BridgeServiceState.Running)]
    [InlineData("1  STOPPED", BridgeServiceState.Stopped)]
    [InlineData("2  START_PENDING", BridgeServiceState.StartPending)]
    [InlineData("3  STOP_PENDING", BridgeServiceState.StopPending)]
    [InlineData("7  PAUSED", BridgeServiceState.Paused)]
    public void ReadsTheStateLine(string state, BridgeServiceState expected)
    {
        Assert.Equal(expected, WindowsServiceHelper.ParseState(string.Format(QueryAnswer, state)));
    }

    /// <summary>
    /// 10600 starts with the same digits as 1060 yet maps to Unknown, so the error code must match
    /// as a whole number and not as a prefix.
    /// </summary>
    [Theory]
    [InlineData("[SC] EnumQueryServicesStatus:OpenService FAILED 1060:\r\n\r\nThe specified service does not exist as an installed service.\r\n", BridgeServiceState.NotInstalled)]
    [InlineData("[SC] OpenService FAILED 5:\r\n\r\nAccess is denied.\r\n", BridgeServiceState.Unknown)]
    [InlineData("[SC] OpenService FAILED 10600:\r\n\r\nSome other error.\r\n", BridgeServiceState.Unknown)]
    [InlineData("", BridgeServiceState.Unknown)]
    public void ReadsErrorsWithoutAStateLine(string answer, BridgeServiceState expected)
    {
        Assert.Equal(expected, WindowsServiceHelper.ParseState(answer));
    }
}
