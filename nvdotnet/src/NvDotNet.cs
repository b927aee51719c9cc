/*
 * Hosts .NET service classes for a native server and wraps the command records that server passes
 * in. Each service gets an application domain, created on first use and kept in a locked table by
 * name. Its entry-point object is created in that domain and reached through a proxy. A second
 * locked table keeps one environment per service name, and replacing or removing an entry disposes
 * the old object. NvCmd and NvsInt read a native record through a raw pointer, decoding fields
 * from UTF-8 and calling back into the server through its function pointers via NvServer, with
 * each string handed over freed after the call. Both keep a malloc'd reply buffer that grows and
 * refetches when a reply does not fit.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;

using Galdadex;




/// Structure representing an assembly
///////////////////////////////////////
public class NvDotnetEnv: IDisposable
{
  /// <summary>
  /// Proxy to the service's entry-point object; null until LoadClass succeeds, and null again after
  /// UnLoadClass.
  /// </summary>
  public ServiceEntryPoint obj;
  /// <summary>
  /// LoadClass uses this to pick the domain "SERVICE::" plus this value, so it must be set before
  /// loading; left empty, every such environment shares "SERVICE::".
  /// </summary>
  public string ServiceName;

  private void Cleanup()
  {
    Clear();
  }

  public NvDotnetEnv()
  {
    ServiceName="";
    obj=null;
  }

  private void CleanupManaged()
  {
    Cleanup();
  }

  public void Clear()
  {
    UnLoadClass();
  }

  /// <summary>
  /// Returns 1 when the object was created and 0 when the domain could not be had or creation
  /// threw. Any earlier object is disposed first, even when this load then fails. Example: two
  /// loads under ServiceName "Orders" both land in domain "SERVICE::Orders".
  /// </summary>
  public int LoadClass(String AssemblyFile,String ClassName)
  {
    AppDomain domain;
    String MyType;
    Exception TheError;

    MyType=null;
    domain=null;
    TheError=null;
    UnLoadClass();
    MyType="SERVICE";
    domain=Globals.Domains.GetAdd(MyType,ServiceName);
    // GetAdd gives null only after CreateDomain threw, and it has already printed the cause.
    if (domain==null) return(0);

    try
    {
      // AssemblyFile is the assembly's path and ClassName the full type name. The object is created
      // in the service domain and used here through a proxy.
      obj=(ServiceEntryPoint)domain.CreateInstanceFromAndUnwrap
        (AssemblyFile,ClassName); 
    }
    catch (Exception e)
    {
      // A missing file, an unknown type or one that is not a ServiceEntryPoint ends here; obj
      // stays null because UnLoadClass cleared it above.
      TheError=e;
      Console.Write("Error CreateInstanceFromAndUnwrap: ");
      Console.WriteLine(TheError.Message);   
      return(0);
    }

    return(1);
  }

  /// <summary>
  /// Disposes the object only when it implements IDisposable, and then sets obj to null, so a
  /// second call does nothing. The object's domain is not unloaded here.
  /// </summary>
  public void UnLoadClass()
  {
    if (obj!=null)
    {
      IDisposable SelfDestruct;

      SelfDestruct=obj as IDisposable;
      if (SelfDestruct!=null)
      {
        SelfDestruct.Dispose();
      }
      obj=null;
    }
  }

///////////////////////

  protected virtual void Dispose(bool disposing)
  {
    // Both branches end in UnLoadClass, so the loaded object is released on either path.
    if (disposing)
    {
      CleanupManaged();
    }
    else
    {
      Cleanup();
    }
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }
   

////////////////////////
} 


/// List of .NET environments
/////////////////////////////
public class NvDotnetEnvList
{
  /// <summary>
  /// Maps service name to its NvDotnetEnv; read and written only while ProtectEnvironments is held.
  /// </summary>
  Hashtable Environments;
  Object ProtectEnvironments;

  public NvDotnetEnvList()
  {
    ProtectEnvironments=new Object();
    Environments=new Hashtable();
  }

  // A failed disposal is printed, so that the caller still releases the lock and goes on.
  static void DisposeEnv(NvDotnetEnv MyEnv)
  {
    Exception TheError=null;

    try
    {
      MyEnv.Dispose();
    }
    catch (Exception e)
    {
      TheError=e;
      Console.Write("Error Dispose: ");
      Console.WriteLine(TheError.Message);
    }
  }

  /// <summary>
  /// Replaces any entry with the same name. The old environment is disposed unless it is the very
  /// instance being added, so re-adding the same object keeps its loaded class alive.
  /// </summary>
  public void AddDotnetEnv(String ServiceName,NvDotnetEnv DotnetEnv)
  {
    NvDotnetEnv MyEnv;

    Monitor.Enter(ProtectEnvironments);
    MyEnv=null;
    if (Environments.Contains(ServiceName))
    {
      MyEnv=(NvDotnetEnv)Environments[ServiceName];
      Environments.Remove(ServiceName);
      if (MyEnv!=null && MyEnv!=DotnetEnv)
      {
        DisposeEnv(MyEnv);
      }
    }
    // Runs after the Remove above, so an existing key cannot make Add throw.
    Environments.Add(ServiceName,DotnetEnv);
    Monitor.Exit(ProtectEnvironments);
  }

  public void RemoveDotnetEnv(String ServiceName)
  {
    NvDotnetEnv MyEnv;

    MyEnv=null;
    Monitor.Enter(ProtectEnvironments);
    if (!Environments.Contains(ServiceName))
    {
      Monitor.Exit(ProtectEnvironments);
      return;
    }
    MyEnv=(NvDotnetEnv)Environments[ServiceName];
    Environments.Remove(ServiceName);
    if (MyEnv!=null)
    {
      DisposeEnv(MyEnv);
    }
    Monitor.Exit(ProtectEnvironments);
  }

  /// <summary>
  /// Returns null for an unknown name; the environment returned is then used outside the lock.
  /// </summary>
  public NvDotnetEnv GetDotnetEnv(String ServiceName)
  {
    NvDotnetEnv DotnetEnv;

    DotnetEnv=null;
    Monitor.Enter(ProtectEnvironments);
    if (Environments.Contains(ServiceName))
    {
      DotnetEnv=(NvDotnetEnv)Environments[ServiceName];
    }
    Monitor.Exit(ProtectEnvironments);
    return(DotnetEnv);
  }

  public void RemoveAll()
  {
    Clear();
  }

  /// <summary>
  /// Disposes every stored environment and then empties the table; RemoveAll is the same call.
  /// </summary>
  public void Clear()
  {
    NvDotnetEnv MyEnv;
    IDictionaryEnumerator iter=null;
 
    MyEnv=null;
    Monitor.Enter(ProtectEnvironments);
    iter=Environments.GetEnumerator();
    while (iter.MoveNext())
    {
      MyEnv=(NvDotnetEnv)iter.Value;
      if (MyEnv!=null)
      {
        DisposeEnv(MyEnv);
      }
    }
    Environments.Clear();
    Monitor.Exit(ProtectEnvironments);
  }
}





/// List of application domains
///////////////////////////////

public class NvAppDomains
{
  /// <summary>
  /// Maps "Type::Name" keys to the domains created for them.
  /// </summary>
  Hashtable Domains;
  Object ProtectDomains;

  public NvAppDomains()
  {
    ProtectDomains=new Object();
    Domains=new Hashtable();
  }

  /// <summary>
  /// Returns the stored domain or creates one. On failure nothing is stored, so the next call tries
  /// again. Example: GetAdd("SERVICE","Orders") looks up and, if needed, creates "SERVICE::Orders".
  /// </summary>
  public AppDomain GetAdd(String Type,String Name)
  {
    String MyName=null;
    AppDomain MyDomain=null;
    Exception TheError=null;

    // A missing domain is created under its key, which is also its friendly name.
    MyName=Type+"::"+Name;
    Monitor.Enter(ProtectDomains);
    if (Domains.Contains(MyName))
    {
      MyDomain=(AppDomain)Domains[MyName];
    }
    else
    {
      try
      {
        MyDomain=AppDomain.CreateDomain(MyName);
        Domains.Add(MyName,MyDomain);
      }
      catch (Exception e)
      {
        TheError=e;
        Console.Write("Error CreateDomain: ");
        Console.WriteLine(TheError.Message);
      }
    }
    Monitor.Exit(ProtectDomains);
    return(MyDomain);
  }

  /// <summary>
  /// The entry is dropped before the unload is tried, so even a failed unload leaves the name free
  /// for a fresh GetAdd.
  /// </summary>
  public void Remove(String Type,String Name)
  {
    String MyName=null;
    AppDomain MyDomain=null;
    Exception TheError=null;

    MyName=Type+"::"+Name;
    Monitor.Enter(ProtectDomains);
    if (!Domains.Contains(MyName))
    {
      Monitor.Exit(ProtectDomains);
      return;
    }
    MyDomain=(AppDomain)Domains[MyName];
    Domains.Remove(MyName);
    if (MyDomain!=null)
    {
      try
      {
        AppDomain.Unload(MyDomain);
      }
      catch (Exception e)
      {
        TheError=e;
        Console.Write("Error UnlodDomain: ");
        Console.WriteLine(TheError.Message);     
      }
    }
    Monitor.Exit(ProtectDomains);
  }

  /// <summary>
  /// Unloads each domain in turn, printing a failure and going on to the next; the table is emptied
  /// either way.
  /// </summary>
  public void Clear()
  {
    AppDomain MyDomain;
    IDictionaryEnumerator iter=null;
    Exception TheError=null;

    MyDomain=null;  
    Monitor.Enter(ProtectDomains);
    iter=Domains.GetEnumerator();
    while (iter.MoveNext())
    {
      MyDomain=(AppDomain)iter.Value;
      if (MyDomain!=null)
      {
        try
        {
           AppDomain.Unload(MyDomain);
        }
        catch (Exception e)
        {
          TheError=e;
          Console.Write("Error UnlodDomain: ");
          Console.WriteLine(TheError.Message);     
        }
      }
    }
    Domains.Clear();
    Monitor.Exit(ProtectDomains);
  }
} 

/////////////////////////////////////////////////
//// Implémentation des classes nvcmd et nvsint

/// Native command records handed by the server, and its callbacks
///////////////////////////////////////////////////////////////////
// Execute returns 1 when done and always sets DataSize to the reply's full byte count, even when
// only BufferSize-1 bytes and a terminator fit. GetError returns a malloc'd UTF-8 string.
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate int NvExecuteFunction(void *Context,sbyte *Command,sbyte *Buffer,int BufferSize,int *DataSize);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void NvSetErrorFunction(void *Context,sbyte *Service,sbyte *Class,int Code,sbyte *Info);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate sbyte *NvGetErrorFunction(void *Context,sbyte *InfoType);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void NvAddHttpHeaderFunction(void *Context,sbyte *Name,sbyte *Value);

/// <summary>
/// A C# struct is laid out sequentially by default, so this field order must match the native
/// record; adding, removing or moving a field shifts every later offset.
/// </summary>
public unsafe struct NvServiceCommand
{
  public sbyte* SessionId, Class, Command, InContainer, OutContainer, MachineName, MachineUser, Language, Source;
  public int NumParameters;
  public sbyte** ParameterNames, ParameterValues;
  public void* Context;
  /// <summary>
  /// Raw function pointers, turned into the delegates above on each call in NvServer or
  /// AddHttpHeader.
  /// </summary>
  public IntPtr Execute, SetError, GetError, AddHttpHeader;
}

/// <summary>
/// Differs from NvServiceCommand: it has Service and lacks the machine fields and AddHttpHeader, so
/// its offsets differ too.
/// </summary>
public unsafe struct NvDotnetCommand
{
  public sbyte* SessionId, Service, Class, Command, InContainer, OutContainer, Language, Source;
  public int NumParameters;
  public sbyte** ParameterNames, ParameterValues;
  public void* Context;
  public IntPtr Execute, SetError, GetError;
}

// Calls shared by NvCmd and NvsInt: strings go to the server as UTF-8 copies that are freed after
// the call, and parameters are looked up in the record's two arrays.
internal static unsafe class NvServer
{
  /// <summary>
  /// The delegate is rebuilt from the pointer on each call; Buffer and DataSize belong to the
  /// caller, which reads the reply from them afterwards.
  /// </summary>
  public static int Execute(IntPtr Function,void *Context,String Command,sbyte *Buffer,int BufferSize,int *DataSize)
  {
    sbyte *MyCommand;
    int result;

    MyCommand=StringConvert.GetStringUTFChars(Command);
    result=((NvExecuteFunction)Marshal.GetDelegateForFunctionPointer(Function,typeof(NvExecuteFunction)))
      (Context,MyCommand,Buffer,BufferSize,DataSize);
    StringConvert.ReleaseStringUTFChars(MyCommand);
    return(result);
  }

  public static void SetError(IntPtr Function,void *Context,String Service,String Class,int Code,String Info)
  {
    sbyte *MyService;
    sbyte *MyClass;
    sbyte *MyInfo;

    MyService=StringConvert.GetStringUTFChars(Service);
    MyClass=StringConvert.GetStringUTFChars(Class);
    MyInfo=StringConvert.GetStringUTFChars(Info);
    ((NvSetErrorFunction)Marshal.GetDelegateForFunctionPointer(Function,typeof(NvSetErrorFunction)))
      (Context,MyService,MyClass,Code,MyInfo);
    StringConvert.ReleaseStringUTFChars(MyService);
    StringConvert.ReleaseStringUTFChars(MyClass);
    StringConvert.ReleaseStringUTFChars(MyInfo);
  }

  public static String GetError(IntPtr Function,void *Context,String InfoType)
  {
    sbyte *MyInfoType;
    sbyte *Error;
    String result;

    MyInfoType=StringConvert.GetStringUTFChars(InfoType);
    Error=((NvGetErrorFunction)Marshal.GetDelegateForFunctionPointer(Function,typeof(NvGetErrorFunction)))
      (Context,MyInfoType);
    StringConvert.ReleaseStringUTFChars(MyInfoType);
    // The reply is copied into a managed string before being freed with the same C runtime free
    // that matches its malloc; a null reply gives "".
    result=StringConvert.NewStringUTF(Error);
    StringConvert.ReleaseStringUTFChars(Error);
    return(result);
  }

  // Returns the index of the named parameter, or -1.
  public static int FindParameter(int NumParameters,sbyte **Names,String ParameterName)
  {
    // Names are compared with ==, so matching is ordinal and case-sensitive and the first of
    // duplicate names wins; every name is decoded again on each lookup.
    int i;

    for (i=0;i<NumParameters;i++)
    {
      if (StringConvert.NewStringUTF(Names[i])==ParameterName) return(i);
    }
    return(-1);
  }

  // Returns "" for an index out of range.
  public static String GetItem(int NumParameters,sbyte **Items,int Index)
  {
    if (Index<0 || Index>=NumParameters) return("");
    return(StringConvert.NewStringUTF(Items[Index]));
  }
}

/// Wrapper du type NvServiceCommand
////////////////////////////////////
public unsafe class NvCmd: MarshalByRefObject, nvcmd, IDisposable
{
  /// <summary>
  /// Borrowed pointer to the server's record, never freed here. As the class derives from
  /// MarshalByRefObject, a caller in another domain goes through a proxy into this instance, so the
  /// pointer is read only in the domain that built the object.
  /// </summary>
  NvServiceCommand *GaldadexCommand;
  String LastResult;

  /// <summary>
  /// Reply buffer from malloc, ResultBufferSize bytes long; a size of 0 means none is held.
  /// </summary>
  unsafe sbyte *ResultBuffer;
  int ResultBufferSize;

  public string sServiceName;

  /// <summary>
  /// Returns 1 when DataSize already fits below the current size, 0 when allocation fails (realloc
  /// leaves the old buffer intact), and 2 after growing to DataSize+1 so a terminator fits. The
  /// first call allocates 1024 bytes. Example: size 1024, DataSize 3000, realloc to 3001, returns
  /// 2.
  /// </summary>
  unsafe int SetBufferSize(int DataSize)
  {
    sbyte *ptr;

    if (DataSize<ResultBufferSize) return(1);
   
    // First call
    if (ResultBufferSize==0)
    {
      ResultBuffer=(sbyte *)NativeMethods.malloc((UIntPtr)1024u);
      if (ResultBuffer==null) return(0);
      ResultBufferSize=1024;
    }
     
    if (DataSize<ResultBufferSize)
    {
      return(1);
    }

    ptr=(sbyte *)NativeMethods.realloc(ResultBuffer,(UIntPtr)(uint)(DataSize+1));
    if (ptr==null)
    {
      return(0);
    }
    ResultBuffer=ptr;
    ResultBufferSize=DataSize+1;
    return(2);
  }

  private void Cleanup()
  {
    Clear();
  }

  public unsafe NvCmd(void* pCommand,String ServiceName) // Constructeur
  {
    GaldadexCommand=(NvServiceCommand*)pCommand;
    LastResult="";
    ResultBufferSize=0;
    // With the size still 0 this allocates the initial 1024 bytes, so Command has a buffer from
    // the start.
    SetBufferSize(0);
    sServiceName=ServiceName;
  }
  
  public unsafe NvCmd() // Constructeur
  {
    GaldadexCommand=null;
    LastResult="";
    ResultBufferSize=0;
    SetBufferSize(0);
    sServiceName="";
  }

  private void CleanupManaged()
  {
    Cleanup();
  }

  /// <summary>
  /// Frees the buffer and zeroes the size, so the next SetBufferSize allocates afresh.
  /// </summary>
  public unsafe void Clear()
  {
    if (ResultBufferSize!=0)
    {
      NativeMethods.free(ResultBuffer);
    }
    ResultBufferSize=0;
  }

  public virtual String GetResult()
  {
    return(LastResult);
  }

  /// <summary>
  /// True only when the server returned 1; on any other result GetResult gives "".
  /// </summary>
  public unsafe bool Command(String CommandString)
  {
    int ret;
    int DataSize=0;

    LastResult="";
    ret=NvServer.Execute(GaldadexCommand->Execute,GaldadexCommand->Context,CommandString,
      ResultBuffer,ResultBufferSize,&DataSize);
    // As in nvcdn.Command, a reply that did not fit is fetched again into the grown buffer.
    if (ret==1 && DataSize>=ResultBufferSize)
    {
      // Example: with 1024 bytes, a 1500-byte reply gives DataSize 1500, the buffer grows to 1501
      // and the second call brings the whole reply plus terminator; a 1023-byte reply already fit.
      SetBufferSize(DataSize);
      ret=NvServer.Execute(GaldadexCommand->Execute,GaldadexCommand->Context,"NV_CMD=|LOCAL:GET_LAST_OUTPUT_BUFFER|",
        ResultBuffer,ResultBufferSize,&DataSize);
    }
    if (ret==1)
      LastResult=StringConvert.NewStringUTF(ResultBuffer);
    return(ret==1);
  }

  /// <summary>
  /// The service reported is sServiceName from the constructor, not a field of the record.
  /// </summary>
  public unsafe void SetError(String ErrorClass,int ErrorCode,String ErrorInfo)
  {
    NvServer.SetError(GaldadexCommand->SetError,GaldadexCommand->Context,sServiceName,ErrorClass,ErrorCode,ErrorInfo);
  }

  public unsafe String GetError(String InfoType)
  {
    return(NvServer.GetError(GaldadexCommand->GetError,GaldadexCommand->Context,InfoType));
  }

  /// <summary>
  /// Only NvCmd has this call, as only NvServiceCommand carries the pointer; both strings are freed
  /// after it.
  /// </summary>
  public unsafe void AddHttpHeader(String headerName,String headerValue)
  {
    sbyte *MyName;
    sbyte *MyValue;

    MyName=StringConvert.GetStringUTFChars(headerName);
    MyValue=StringConvert.GetStringUTFChars(headerValue);
    ((NvAddHttpHeaderFunction)Marshal.GetDelegateForFunctionPointer(GaldadexCommand->AddHttpHeader,typeof(NvAddHttpHeaderFunction)))
      (GaldadexCommand->Context,MyName,MyValue);
    StringConvert.ReleaseStringUTFChars(MyName);
    StringConvert.ReleaseStringUTFChars(MyValue);
  }

  /// <summary>
  /// Ordinal comparison ignoring case. A null argument never matches, since the getters return ""
  /// rather than null.
  /// </summary>
  public bool IsCommand(String Class,String Command,String Source)
  {
    return(String.Equals(Class,GetClass(),StringComparison.OrdinalIgnoreCase)
      && String.Equals(Command,GetCommand(),StringComparison.OrdinalIgnoreCase)
      && String.Equals(Source,GetSource(),StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Each getter decodes its field again on every call; a null field reads as "".
  /// </summary>
  public unsafe String GetSessionId() { return(StringConvert.NewStringUTF(GaldadexCommand->SessionId)); }
  public unsafe String GetClass() { return(StringConvert.NewStringUTF(GaldadexCommand->Class)); }
  public unsafe String GetCommand() { return(StringConvert.NewStringUTF(GaldadexCommand->Command)); }
  public unsafe String GetInContainer() { return(StringConvert.NewStringUTF(GaldadexCommand->InContainer)); }
  public unsafe String GetOutContainer() { return(StringConvert.NewStringUTF(GaldadexCommand->OutContainer)); }
  public unsafe String GetMachineName() { return(StringConvert.NewStringUTF(GaldadexCommand->MachineName)); }
  public unsafe String GetMachineUser() { return(StringConvert.NewStringUTF(GaldadexCommand->MachineUser)); }
  public unsafe String GetLanguage() { return(StringConvert.NewStringUTF(GaldadexCommand->Language)); }
  public unsafe String GetSource() { return(StringConvert.NewStringUTF(GaldadexCommand->Source)); }
  public unsafe int GetNumParameters() { return(GaldadexCommand->NumParameters); }

  public unsafe bool ParameterExist(String ParameterName)
  {
    return(NvServer.FindParameter(GaldadexCommand->NumParameters,GaldadexCommand->ParameterNames,ParameterName)>=0);
  }

  /// <summary>
  /// An unknown name makes FindParameter return -1, which GetItem turns into "", so a missing
  /// parameter and an empty one look alike; ParameterExist tells them apart.
  /// </summary>
  public unsafe String GetParameter(String ParameterName)
  {
    return(NvServer.GetItem(GaldadexCommand->NumParameters,GaldadexCommand->ParameterValues,
      NvServer.FindParameter(GaldadexCommand->NumParameters,GaldadexCommand->ParameterNames,ParameterName)));
  }

  public unsafe String GetParameterName(int Index)
  {
    return(NvServer.GetItem(GaldadexCommand->NumParameters,GaldadexCommand->ParameterNames,Index));
  }

//////////////
  protected virtual void Dispose(bool disposing)
  {
    if (disposing)
    {
      CleanupManaged();
    }
    else
    {
      Cleanup();
    }
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }
} 

/// Wrapper du type NvDotnetCommand
////////////////////////////////////
public unsafe class NvsInt: MarshalByRefObject, nvsint, IDisposable
{
  /// <summary>
  /// Borrowed pointer to an NvDotnetCommand record; buffer handling and the reply refetch work as
  /// in NvCmd.
  /// </summary>
  NvDotnetCommand *GaldadexCommand;
  String LastResult;

  unsafe sbyte *ResultBuffer;
  int ResultBufferSize;

  unsafe int SetBufferSize(int DataSize)
  {
    sbyte *ptr;

    if (DataSize<ResultBufferSize) return(1);
   
    // First call
    if (ResultBufferSize==0)
    {
      ResultBuffer=(sbyte *)NativeMethods.malloc((UIntPtr)1024u);
      if (ResultBuffer==null) return(0);
      ResultBufferSize=1024;
    }
     
    if (DataSize<ResultBufferSize)
    {
      return(1);
    }

    ptr=(sbyte *)NativeMethods.realloc(ResultBuffer,(UIntPtr)(uint)(DataSize+1));
    if (ptr==null)
    {
      return(0);
    }
    ResultBuffer=ptr;
    ResultBufferSize=DataSize+1;
    return(2);
  }

 private void Cleanup()
  {
    Clear();
  }

  /// <summary>
  /// No service name is kept; SetError takes the service from the record instead.
  /// </summary>
  public unsafe NvsInt(void *pCommand) // Constructeur
  {
    GaldadexCommand=(NvDotnetCommand *)pCommand;
    LastResult="";
    ResultBufferSize=0;
    SetBufferSize(0);
  }
  
  public unsafe NvsInt() // Constructeur
  {
    GaldadexCommand=null;
    LastResult="";
    ResultBufferSize=0;
    SetBufferSize(0);
  }

  private void CleanupManaged()
  {
    Cleanup();
  }

  public unsafe void Clear()
  {
    if (ResultBufferSize!=0)
    {
      NativeMethods.free(ResultBuffer);
    }
    ResultBufferSize=0;
  }

  public virtual String GetResult()
  {
    return(LastResult);
  }

  /// <summary>
  /// Unlike NvCmd.Command, returns the server's raw result code rather than a bool.
  /// </summary>
  public unsafe int Command(String CommandString)
  {
    int ret;
    int DataSize=0;

    LastResult="";
    ret=NvServer.Execute(GaldadexCommand->Execute,GaldadexCommand->Context,CommandString,
      ResultBuffer,ResultBufferSize,&DataSize);
    // As in nvcdn.Command, a reply that did not fit is fetched again into the grown buffer.
    if (ret==1 && DataSize>=ResultBufferSize)
    {
      SetBufferSize(DataSize);
      ret=NvServer.Execute(GaldadexCommand->Execute,GaldadexCommand->Context,"NV_CMD=|LOCAL:GET_LAST_OUTPUT_BUFFER|",
        ResultBuffer,ResultBufferSize,&DataSize);
    }
    if (ret==1)
      LastResult=StringConvert.NewStringUTF(ResultBuffer);
    return(ret);
  }

  /// <summary>
  /// Service and class come from the record and the code is always 0; SetErrorEx lets the caller
  /// choose all four.
  /// </summary>
  public unsafe void SetError(String ErrorInfo)
  {
    NvServer.SetError(GaldadexCommand->SetError,GaldadexCommand->Context,GetService(),GetClass(),0,ErrorInfo);
  }

  public unsafe void SetErrorEx(String ErrorService,String ErrorClass,int ErrorCode,String ErrorInfo)
  {
    NvServer.SetError(GaldadexCommand->SetError,GaldadexCommand->Context,ErrorService,ErrorClass,ErrorCode,ErrorInfo);
  }

  public unsafe String GetError(String InfoType)
  {
    return(NvServer.GetError(GaldadexCommand->GetError,GaldadexCommand->Context,InfoType));
  }

  public unsafe String GetSessionId() { return(StringConvert.NewStringUTF(GaldadexCommand->SessionId)); }
  public unsafe String GetService() { return(StringConvert.NewStringUTF(GaldadexCommand->Service)); }
  public unsafe String GetClass() { return(StringConvert.NewStringUTF(GaldadexCommand->Class)); }
  public unsafe String GetCommand() { return(StringConvert.NewStringUTF(GaldadexCommand->Command)); }
  public unsafe String GetInContainer() { return(StringConvert.NewStringUTF(GaldadexCommand->InContainer)); }
  public unsafe String GetOutContainer() { return(StringConvert.NewStringUTF(GaldadexCommand->OutContainer)); }
  public unsafe String GetLanguage() { return(StringConvert.NewStringUTF(GaldadexCommand->Language)); }
  public unsafe String GetSource() { return(StringConvert.NewStringUTF(GaldadexCommand->Source)); }
  public unsafe int GetNumParameters() { return(GaldadexCommand->NumParameters); }

  public unsafe bool ParameterExist(String ParameterName)
  {
    return(NvServer.FindParameter(GaldadexCommand->NumParameters,GaldadexCommand->ParameterNames,ParameterName)>=0);
  }

  public unsafe String GetParameter(String ParameterName)
  {
    return(NvServer.GetItem(GaldadexCommand->NumParameters,GaldadexCommand->ParameterValues,
      NvServer.FindParameter(GaldadexCommand->NumParameters,GaldadexCommand->ParameterNames,ParameterName)));
  }

  public unsafe String GetParameterName(int Index)
  {
    return(NvServer.GetItem(GaldadexCommand->NumParameters,GaldadexCommand->ParameterNames,Index));
  }

  protected virtual void Dispose(bool disposing)
  {
    if (disposing)
    {
      CleanupManaged();
    }
    else
    {
      Cleanup();
    }
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }
} 
//////////////////////////////////////
public unsafe class StringConvert
{
  /// <summary>
  /// Decodes a null-terminated UTF-8 string; a null pointer or an empty string gives "".
  /// </summary>
  public static unsafe String NewStringUTF(sbyte *MyString)
  {
    char *wmystring;
    int psize;
    int size;
    String result=null;

    if (MyString==null) return("");
    if (NativeMethods.strlen(MyString)==UIntPtr.Zero) return("");
    // With -1 as the length the terminator is counted, so psize is the UTF-16 units plus one.
    // Example: "é" is two bytes plus terminator, psize is 2, and 4 bytes are allocated.
    psize=NativeMethods.MultiByteToWideChar(NativeMethods.CP_UTF8, 0,   MyString, -1,  null, 0); 
    size=psize;
    if ((uint)size>int.MaxValue) size=-1; else size=size*2;
    wmystring = (char *)NativeMethods.malloc((UIntPtr)(uint)size);
    NativeMethods.MultiByteToWideChar(NativeMethods.CP_UTF8, 0,   MyString, -1,    wmystring, psize);
    // Reads up to the terminator the second conversion wrote; the temporary buffer is freed right
    // after.
    result=new String(wmystring);
    NativeMethods.free(wmystring);
    return(result);
  }

  // A malloc'd null-terminated UTF-8 copy, for ReleaseStringUTFChars to free.
  public static unsafe sbyte *GetStringUTFChars(String MyString)
  {
    byte[] bytes;
    sbyte *result;

    // Appending "\0" puts the terminator in the bytes, so "ab" needs 3. A null argument
    // concatenates to "\0" alone and yields an empty C string.
    bytes=System.Text.Encoding.UTF8.GetBytes(MyString+"\0");
    result=(sbyte *)NativeMethods.malloc((UIntPtr)(uint)bytes.Length);
    if (result==null) return(null);
    Marshal.Copy(bytes,0,(IntPtr)result,bytes.Length);
    return(result);
  }

  /// <summary>
  /// Takes only pointers from the C runtime malloc, such as those from GetStringUTFChars or the
  /// server's GetError.
  /// </summary>
  public static unsafe void ReleaseStringUTFChars(sbyte *MyString)
  {
    if (MyString!=null)
    {
      NativeMethods.free(MyString);
    }
  }
}
/////////////////////////////////////
// Fonctions natives utilisées par les wrappers
internal static unsafe class NativeMethods
{
  /// <summary>
  /// The Windows code page number for UTF-8.
  /// </summary>
  public const uint CP_UTF8=65001;

  /// <summary>
  /// malloc, realloc and free all come from the same C runtime, so memory from one of them must go
  /// back through this free.
  /// </summary>
  [DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void* malloc(UIntPtr size);

  [DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void* realloc(void* ptr, UIntPtr size);

  [DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void free(void* ptr);

  [DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern UIntPtr strlen(sbyte* str);

  [DllImport("kernel32.dll")]
  public static extern int MultiByteToWideChar(uint CodePage, uint dwFlags, sbyte* lpMultiByteStr, int cbMultiByte, char* lpWideCharStr, int cchWideChar);
}
/////////////////////////////////////
// Class globale à l'assembly
public static class Globals
{
  /// <summary>
  /// Static fields exist once per application domain, so each domain loading this assembly gets its
  /// own pair; LoadClass draws its domains from here.
  /// </summary>
  public static readonly NvAppDomains Domains=new NvAppDomains();
  public static readonly NvDotnetEnvList Environments=new NvDotnetEnvList();
};
///////////////////////////////////////

namespace nvdotnet
{
  public class PlaceholderClass
  {
    public PlaceholderClass()
    {
    }
  }
}
