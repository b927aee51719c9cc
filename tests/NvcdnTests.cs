using System;
using Galdadex;
using Xunit;

// The example's tests capture the console, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization=true)]

public class NvcdnTests
{
  [Fact]
  public void ReplyLongerThanTheBufferComesBackWhole()
  {
    nvcdn Client=new nvcdn();
    String Command="NV_CMD=|ECHO|"+new String('x',300);

    Assert.Equal(1,Client.Command(Command));
    Assert.Equal(Command,Client.GetResult());
  }

  [Fact]
  public void RefusedCommandLeavesNoResult()
  {
    nvcdn Client=new nvcdn();

    Client.Command("NV_CMD=|ECHO|before");
    Assert.Equal(0,Client.Command("ECHO"));
    Assert.Equal("",Client.GetResult());
  }
}
