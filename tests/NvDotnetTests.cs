/*
 * Checks how NvDotnetEnv.LoadClass creates a service in its own AppDomain, and how Globals.Domains
 * keys its domains. Also checks that NvDotnetEnvList disposes each env it replaces, removes or
 * clears, and goes on when one disposal throws. Disposal is seen through obj turning null.
 */
using System;
using System.Runtime.Remoting;
using Galdadex;
using Xunit;

public class NvDotnetTests
{
  /// <summary>
  /// The example assembly supplies real classes for LoadClass to find, and HelloService for a class
  /// name that does not exist beside it.
  /// </summary>
  static String ExampleFile=typeof(Example.HelloService).Assembly.Location;

  [Fact]
  public void LoadClassCreatesTheServiceInItsOwnDomain()
  {
    NvDotnetEnv Env=new NvDotnetEnv();
    nvrend Rend=new nvrend();
    AppDomain Domain;

    Env.ServiceName="LOADED";
    Assert.Equal(1,Env.LoadClass(ExampleFile,"Example.HelloService"));
    // A transparent proxy in obj means the instance lives in another AppDomain and is reached
    // through remoting.
    Assert.True(RemotingServices.IsTransparentProxy(Env.obj));
    Assert.False(Env.obj.Render(ref Rend));
    Assert.Equal("This is not a renderer service",Rend.Reason);
    // Domains are keyed by kind and name. The same pair gives back the same domain, named
    // "SERVICE::LOADED", and another kind with the same name gives a different one.
    Domain=Globals.Domains.GetAdd("SERVICE","LOADED");
    Assert.Equal("SERVICE::LOADED",Domain.FriendlyName);
    Assert.Same(Domain,Globals.Domains.GetAdd("SERVICE","LOADED"));
    Assert.NotSame(Domain,Globals.Domains.GetAdd("PROCEDURE","LOADED"));
    Globals.Domains.Remove("SERVICE","LOADED");
    Globals.Domains.Remove("PROCEDURE","LOADED");
    // Once its domain is removed, a call through the proxy throws AppDomainUnloadedException.
    Assert.Throws<AppDomainUnloadedException>(() => Env.obj.Init(null));
  }

  [Fact]
  public void LoadClassOfAMissingClassFails()
  {
    NvDotnetEnv Env=new NvDotnetEnv();

    Env.ServiceName="MISSING";
    Assert.Equal(0,Env.LoadClass(ExampleFile,"Example.NoSuchService"));
    Assert.Null(Env.obj);
    Globals.Domains.Remove("SERVICE","MISSING");
  }

  [Fact]
  public void ListDisposesWhatItReplacesRemovesOrClears()
  {
    NvDotnetEnvList List=new NvDotnetEnvList();
    NvDotnetEnv First=Loaded();
    NvDotnetEnv Second=Loaded();
    NvDotnetEnv Third=Loaded();

    // Adding the same env again under the same key leaves it undisposed. Only replacing it with a
    // different env disposes the old one.
    List.AddDotnetEnv("A",First);
    List.AddDotnetEnv("A",First);
    Assert.NotNull(First.obj);
    List.AddDotnetEnv("A",Second);
    Assert.Null(First.obj);
    Assert.Same(Second,List.GetDotnetEnv("A"));
    List.AddDotnetEnv("B",Third);
    List.RemoveDotnetEnv("A");
    Assert.Null(Second.obj);
    Assert.Null(List.GetDotnetEnv("A"));
    List.Clear();
    Assert.Null(Third.obj);
    Assert.Null(List.GetDotnetEnv("B"));
  }

  [Fact]
  public void ListGoesOnWhenADisposalFails()
  {
    NvDotnetEnvList List=new NvDotnetEnvList();
    NvDotnetEnv Other=Loaded();

    // Each FailingEnv throws when disposed. Replacing, removing and clearing still finish, and
    // Other is still disposed by Clear.
    List.AddDotnetEnv("A",new FailingEnv());
    List.AddDotnetEnv("A",new FailingEnv());
    List.RemoveDotnetEnv("A");
    List.AddDotnetEnv("A",new FailingEnv());
    List.AddDotnetEnv("B",Other);
    List.Clear();
    Assert.Null(Other.obj);
    Assert.Null(List.GetDotnetEnv("A"));
  }

  class FailingEnv: NvDotnetEnv
  {
    protected override void Dispose(bool disposing)
    {
      throw new AppDomainUnloadedException();
    }
  }

  /// <summary>
  /// obj is set to a plain local HelloService, with no domain, so disposal shows only through obj
  /// becoming null.
  /// </summary>
  static NvDotnetEnv Loaded()
  {
    NvDotnetEnv Env=new NvDotnetEnv();

    Env.obj=new Example.HelloService();
    return(Env);
  }
}
