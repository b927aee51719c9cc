// The library's example. HelloService and HelloProcedure are written as a user of Galdadex writes
// a service and a procedure; Main plays the native server's part: it builds the command record
// that the server hands to nvdotnet, answers the record's callbacks, and runs the class.
using System;
using System.Runtime.InteropServices;
using System.Text;
using Galdadex;

namespace Example
{
  public class HelloService: ServiceEntryPoint
  {
    public override bool Init(nvcmd Command)
    {
      return(true);
    }

    public override bool Exit(nvcmd Command)
    {
      return(true);
    }

    public override bool Command(nvcmd Command)
    {
      String Text;
      int i;

      if (!Command.ParameterExist("NAME"))
      {
        Command.SetError("HELLO",1,"NAME is missing");
        return(false);
      }
      Command.AddHttpHeader("Content-Type","text/plain");
      Text="NV_CMD=|WRITE:"+Command.GetOutContainer()+"|Hello "+Command.GetParameter("NAME")
        +"\nCLASS="+Command.GetClass()+" COMMAND="+Command.GetCommand()+" SOURCE="+Command.GetSource()
        +" SESSION="+Command.GetSessionId()+" LANGUAGE="+Command.GetLanguage()
        +" IN="+Command.GetInContainer()+" OUT="+Command.GetOutContainer()
        +" MACHINE="+Command.GetMachineName()+" USER="+Command.GetMachineUser();
      for (i=0;i<Command.GetNumParameters();i++)
        Text+="\n"+Command.GetParameterName(i)+"="+Command.GetParameter(Command.GetParameterName(i));
      return(Command.Command(Text));
    }
  }

  public class HelloProcedure: ProcedureEntryPoint
  {
    public override int Main(nvsint Command)
    {
      String Text;
      int i;

      if (!Command.ParameterExist("NAME"))
      {
        Command.SetErrorEx(Command.GetService(),"HELLO",1,"NAME is missing");
        return(0);
      }
      Text="NV_CMD=|WRITE:"+Command.GetOutContainer()+"|Hello "+Command.GetParameter("NAME")
        +"\nCLASS="+Command.GetClass()+" COMMAND="+Command.GetCommand()+" SOURCE="+Command.GetSource()
        +" SESSION="+Command.GetSessionId()+" LANGUAGE="+Command.GetLanguage()
        +" IN="+Command.GetInContainer()+" OUT="+Command.GetOutContainer()+" SERVICE="+Command.GetService();
      for (i=0;i<Command.GetNumParameters();i++)
        Text+="\n"+Command.GetParameterName(i)+"="+Command.GetParameter(Command.GetParameterName(i));
      return(Command.Command(Text));
    }
  }

  public static unsafe class Program
  {
    static String[] ErrorParts={"SERVICE","CLASS","CODE","INFO"};
    static String[] LastError;
    static nvcdn Client;
    // Kept in fields so that the callbacks outlive every call the record makes.
    static NvExecuteFunction ExecuteCallback=Execute;
    static NvSetErrorFunction SetErrorCallback=SetError;
    static NvGetErrorFunction GetErrorCallback=GetError;
    static NvAddHttpHeaderFunction AddHttpHeaderCallback=AddHttpHeader;

    // The server runs the command (here through nvc) and copies what fits of the UTF-8 reply.
    static int Execute(void *Context,sbyte *Command,sbyte *Buffer,int BufferSize,int *DataSize)
    {
      String MyCommand;
      byte[] Reply;
      int ret;
      int Copied;

      MyCommand=StringConvert.NewStringUTF(Command);
      Console.WriteLine("host: "+MyCommand);
      ret=Client.Command(MyCommand);
      Reply=Encoding.UTF8.GetBytes(Client.GetResult());
      Copied=Math.Min(Reply.Length,BufferSize-1);
      Marshal.Copy(Reply,0,(IntPtr)Buffer,Copied);
      Buffer[Copied]=0;
      *DataSize=Reply.Length;
      return(ret);
    }

    static void SetError(void *Context,sbyte *Service,sbyte *Class,int Code,sbyte *Info)
    {
      LastError=new String[]{StringConvert.NewStringUTF(Service),StringConvert.NewStringUTF(Class),
        Code.ToString(),StringConvert.NewStringUTF(Info)};
      Console.WriteLine("host error: "+String.Join(" ",LastError));
    }

    static sbyte *GetError(void *Context,sbyte *InfoType)
    {
      int i;

      i=Array.IndexOf(ErrorParts,StringConvert.NewStringUTF(InfoType));
      return(StringConvert.GetStringUTFChars(i<0 ? "" : LastError[i]));
    }

    static void AddHttpHeader(void *Context,sbyte *Name,sbyte *Value)
    {
      Console.WriteLine("header: "+StringConvert.NewStringUTF(Name)+": "+StringConvert.NewStringUTF(Value));
    }

    public static int Main(String[] args)
    {
      String[] Request;
      String[] Parameter;
      String Session;
      String File;
      int i;
      int NumParameters;
      bool Done;
      sbyte **Names;
      sbyte **Values;
      NvServiceCommand *ServiceRecord;
      NvDotnetCommand *ProcedureRecord;
      NvDotnetEnv Env;
      NvCmd Cmd;
      NvsInt Sint;
      nvrend Rend;
      ProcedureEntryPoint Procedure;

      if (args.Length<3 || args[2].IndexOf(':')<0)
      {
        Console.WriteLine("Usage: Example.exe service|procedure <class name> <CLASS>:<COMMAND> [NAME=VALUE]...");
        return(2);
      }
      Request=args[2].Split(new char[]{':'},2);
      NumParameters=args.Length-3;
      Names=(sbyte **)Marshal.AllocHGlobal(IntPtr.Size*(NumParameters+1));
      Values=(sbyte **)Marshal.AllocHGlobal(IntPtr.Size*(NumParameters+1));
      for (i=0;i<NumParameters;i++)
      {
        Parameter=args[3+i].Split(new char[]{'='},2);
        Names[i]=StringConvert.GetStringUTFChars(Parameter[0]);
        Values[i]=StringConvert.GetStringUTFChars(Parameter.Length>1 ? Parameter[1] : "");
      }
      Session=Guid.NewGuid().ToString();
      File=typeof(Program).Assembly.Location;
      Client=new nvcdn();
      LastError=new String[]{"","","",""};

      if (args[0]=="service")
      {
        ServiceRecord=(NvServiceCommand *)Marshal.AllocHGlobal(sizeof(NvServiceCommand));
        ServiceRecord->SessionId=StringConvert.GetStringUTFChars(Session);
        ServiceRecord->Class=StringConvert.GetStringUTFChars(Request[0]);
        ServiceRecord->Command=StringConvert.GetStringUTFChars(Request[1]);
        ServiceRecord->InContainer=StringConvert.GetStringUTFChars("IN");
        ServiceRecord->OutContainer=StringConvert.GetStringUTFChars("OUT");
        ServiceRecord->MachineName=StringConvert.GetStringUTFChars(Environment.MachineName);
        ServiceRecord->MachineUser=StringConvert.GetStringUTFChars(Environment.UserName);
        ServiceRecord->Language=StringConvert.GetStringUTFChars("EN");
        ServiceRecord->Source=StringConvert.GetStringUTFChars("EXAMPLE");
        ServiceRecord->NumParameters=NumParameters;
        ServiceRecord->ParameterNames=Names;
        ServiceRecord->ParameterValues=Values;
        ServiceRecord->Context=null;
        ServiceRecord->Execute=Marshal.GetFunctionPointerForDelegate(ExecuteCallback);
        ServiceRecord->SetError=Marshal.GetFunctionPointerForDelegate(SetErrorCallback);
        ServiceRecord->GetError=Marshal.GetFunctionPointerForDelegate(GetErrorCallback);
        ServiceRecord->AddHttpHeader=Marshal.GetFunctionPointerForDelegate(AddHttpHeaderCallback);

        Env=new NvDotnetEnv();
        Env.ServiceName=Request[0];
        if (Env.LoadClass(File,args[1])==0) return(1);
        Globals.Environments.AddDotnetEnv(Env.ServiceName,Env);
        Cmd=new NvCmd(ServiceRecord,Env.ServiceName);
        Console.WriteLine("Init: "+Env.obj.Init(Cmd));
        Done=Env.obj.Command(Cmd);
        Console.WriteLine("Command: "+Done);
        Console.WriteLine("Result: "+Cmd.GetResult());
        if (!Done) Console.WriteLine("Error: "+Cmd.GetError("INFO"));
        Rend=new nvrend();
        Console.WriteLine("Render: "+Env.obj.Render(ref Rend)+" "+Rend.Reason);
        Console.WriteLine("Exit: "+Env.obj.Exit(Cmd));
        Globals.Environments.RemoveDotnetEnv(Env.ServiceName);
        Globals.Domains.Remove("SERVICE",Env.ServiceName);
        Cmd.Dispose();
        return(0);
      }

      ProcedureRecord=(NvDotnetCommand *)Marshal.AllocHGlobal(sizeof(NvDotnetCommand));
      ProcedureRecord->SessionId=StringConvert.GetStringUTFChars(Session);
      ProcedureRecord->Service=StringConvert.GetStringUTFChars(Request[0]);
      ProcedureRecord->Class=StringConvert.GetStringUTFChars(Request[0]);
      ProcedureRecord->Command=StringConvert.GetStringUTFChars(Request[1]);
      ProcedureRecord->InContainer=StringConvert.GetStringUTFChars("IN");
      ProcedureRecord->OutContainer=StringConvert.GetStringUTFChars("OUT");
      ProcedureRecord->Language=StringConvert.GetStringUTFChars("EN");
      ProcedureRecord->Source=StringConvert.GetStringUTFChars("EXAMPLE");
      ProcedureRecord->NumParameters=NumParameters;
      ProcedureRecord->ParameterNames=Names;
      ProcedureRecord->ParameterValues=Values;
      ProcedureRecord->Context=null;
      ProcedureRecord->Execute=Marshal.GetFunctionPointerForDelegate(ExecuteCallback);
      ProcedureRecord->SetError=Marshal.GetFunctionPointerForDelegate(SetErrorCallback);
      ProcedureRecord->GetError=Marshal.GetFunctionPointerForDelegate(GetErrorCallback);

      Procedure=(ProcedureEntryPoint)Globals.Domains.GetAdd("PROCEDURE",Request[0])
        .CreateInstanceFromAndUnwrap(File,args[1]);
      Sint=new NvsInt(ProcedureRecord);
      Console.WriteLine("Main: "+Procedure.Main(Sint));
      // The record's Service and Class fields both get the class part of the third argument. This
      // record has no MachineName, MachineUser or AddHttpHeader fields.
      Console.WriteLine("Result: "+Sint.GetResult());
      Console.WriteLine("Error: "+Sint.GetError("INFO"));
      Globals.Domains.Remove("PROCEDURE",Request[0]);
      Sint.Dispose();
      return(0);
    }
  }
}
