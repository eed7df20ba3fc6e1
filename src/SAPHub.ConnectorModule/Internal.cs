/*
 * Declares internal node and block types whose constructors only forward their arguments to base
 * constructors or to bgc.
 */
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

  public FieldAccessNode(FieldInfo field, object instance) : this()
  {
    bgc(field);
    bgc(instance);
  }

  public FieldAccessNode(FieldInfo field, object instance, OperandNode next) : this(field, instance)
  {
    bgc(next);
  }

  /// <summary>
  /// Both public constructors chain through here, so every FieldAccessNode passes the same fixed
  /// kind to OperandNode before any bgc call runs.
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
