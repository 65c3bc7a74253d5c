/*
 * Holds a phone's name and numeric address; lists display its name.
 */
namespace PptPointer {
 public sealed class Phone {
  public readonly string Name; public readonly ulong Address;
  public Phone(string name,ulong address){ Name=name;Address=address; }
  public override string ToString(){ return Name; }
 }
}
