/*
 * Runs Example.Program.Main with the console captured and checks the lines it prints. The service
 * and the procedure are each run twice: once with a NAME longer than the first reply buffer, and
 * once without NAME, to reach their error path. The assembly attribute in NvcdnTests turns off
 * parallel test runs, so swapping Console.Out here cannot mix two tests' output.
 */
using System;
using System.IO;
using Xunit;

// Example's Main, as it is started, plays the server for a service (NvCmd) and a procedure (NvsInt).
public class ExampleTests
{
  // Longer than NvCmd's and NvsInt's first 1024-byte buffer, with letters outside ASCII.
  static String Name="Zoé😀"+new String('x',1100);

  /// <summary>
  /// Console.Out is put back in the finally block, even when Main's exit code is not 0 and the
  /// assertion throws. Replacing "\r\n" lets every expectation use "\n".
  /// </summary>
  static String Run(params String[] args)
  {
    StringWriter Output=new StringWriter();
    TextWriter Saved=Console.Out;

    Console.SetOut(Output);
    try
    {
      Assert.Equal(0,Example.Program.Main(args));
    }
    finally
    {
      Console.SetOut(Saved);
    }
    return(Output.ToString().Replace("\r\n","\n"));
  }

  [Fact]
  public void ServiceRepliesWholeWithTheRequest()
  {
    // TIMES=2 after NAME shows that parameters are listed back in the order given on the command
    // line.
    String Output=Run("service","Example.HelloService","HELLO:SAY","NAME="+Name,"TIMES=2");

    Assert.Contains("header: Content-Type: text/plain\n",Output);
    // The session id is a new GUID on each run, so the check stops at "SESSION=" and picks up
    // again at " LANGUAGE".
    Assert.Contains("Command: True\nResult: NV_CMD=|WRITE:OUT|Hello "+Name+"\nCLASS=HELLO COMMAND=SAY SOURCE=EXAMPLE SESSION=",Output);
    Assert.Contains(" LANGUAGE=EN IN=IN OUT=OUT MACHINE="+Environment.MachineName+" USER="+Environment.UserName
      +"\nNAME="+Name+"\nTIMES=2\nRender: False This is not a renderer service\n",Output);
  }

  [Fact]
  public void ServiceErrorComesBackFromTheHost()
  {
    String Output=Run("service","Example.HelloService","HELLO:SAY");

    // In "HELLO HELLO 1", the first HELLO is the service name that Main takes from "HELLO:SAY".
    // The second HELLO is the class that SetError passed. Result is empty because Command.Command
    // never ran.
    Assert.Contains("host error: HELLO HELLO 1 NAME is missing\nCommand: False\nResult: \nError: NAME is missing\n",Output);
  }

  [Fact]
  public void ProcedureRepliesWholeWithItsCode()
  {
    String Output=Run("procedure","Example.HelloProcedure","GREET:SAY","NAME="+Name,"TIMES=2");

    Assert.Contains("Main: 1\nResult: NV_CMD=|WRITE:OUT|Hello "+Name+"\nCLASS=GREET COMMAND=SAY SOURCE=EXAMPLE SESSION=",Output);
    Assert.Contains(" LANGUAGE=EN IN=IN OUT=OUT SERVICE=GREET\nNAME="+Name+"\nTIMES=2\nError: \n",Output);
  }

  [Fact]
  public void ProcedureErrorIsTheOneSetByTheProcedure()
  {
    String Output=Run("procedure","Example.HelloProcedure","GREET:SAY");

    // GREET is the value GetService returns, which comes from the Service field that Main set from
    // "GREET:SAY".
    Assert.Contains("host error: GREET HELLO 1 NAME is missing\nMain: 0\nResult: \nError: NAME is missing\n",Output);
  }
}
