using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace EvriTra {
/// <summary>
/// PowerSession reads Active after every Set, so Active must report the plan currently in effect.
/// </summary>
public interface IPowerControl {Guid Active();bool OnAc();void Set(Guid plan);}
public interface IClientControl
{
    bool IsAlive(ClientIdentity client);
    void Close(ClientIdentity client);
    void Kill(ClientIdentity client);
    Task Delay(int milliseconds);
}
}
