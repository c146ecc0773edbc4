using Microsoft.Win32; namespace TortaRia.Secure { public interface IPolicyValues { int? Read(string name); void Write(string name,int? value); void Flush(); } }
