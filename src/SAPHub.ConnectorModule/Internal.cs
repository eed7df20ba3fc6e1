using System.Reflection;

internal sealed class BinaryBlock : MemoryBlock
{
  public BinaryBlock(byte[] ik, long bq) : base(ik, bq)
  {
  }
}

internal sealed class FieldAccessNode : OperandNode
{
  object instance;
  FieldInfo field;
  OperandNode next;

  public FieldAccessNode(FieldInfo ik, object ir) : this()
  {
    bgc(ik);
    bgc(ir);
  }

  public FieldAccessNode(FieldInfo ik, object ir, OperandNode xp) : this(ik, ir)
  {
    bgc(xp);
  }

  /// <summary>
  /// Both public constructors chain through here, so every instance passes kind 18 to the base.
  /// </summary>
  FieldAccessNode() : base(18)
  {
  }
}

internal abstract class OperandNode : ExpressionBase
{
  public OperandNode(int kind) : base(kind)
  {
  }
}
