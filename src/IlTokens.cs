/*
 * Decides whether a method's IL can be read and whether all its member and type references
 * resolve, returning a message for the first problem or null. A table of opcodes, built once from
 * the fields of OpCodes, lets FirstUnresolved step through the raw IL bytes one instruction at a
 * time. It skips each operand by its size and hands each field, method, type or token operand to
 * the method's own module to resolve, using the generic arguments of the declaring type and of the
 * method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace ItemLagFix
{
    /// <summary>
    /// Checks that every metadata token in a method body resolves against the method's module.
    /// </summary>
    internal static class IlTokens
    {
        // keyed on OpCode.Value; two-byte opcodes carry the 0xFE prefix in their high byte
        private static readonly Dictionary<short, OpCode> ops = BuildTable();

        private static Dictionary<short, OpCode> BuildTable()
        {
            var table = new Dictionary<short, OpCode>();
            // Each public static field of OpCodes holds one OpCode, and the table maps its Value
            // to it.
            foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.GetValue(null) is OpCode op) table[op.Value] = op;
            return table;
        }

        /// <summary>null when the method's body parses and every metadata token in it resolves.</summary>
        internal static string FirstUnresolved(MethodBase m)
        {
            byte[] il;
            try
            {
                // A method without a body leaves il null through the ?. and counts as resolved;
                // only a failure while reading the body is reported as a message.
                il = m.GetMethodBody()?.GetILAsByteArray();
            }
            catch (Exception e)
            {
                return e.Message;
            }
            if (il == null) return null;

            var module = m.Module;
            // Passed to ResolveMember so that a token referring to a generic parameter of the type
            // or the method can resolve; null when there are none.
            var typeArgs = m.DeclaringType != null && m.DeclaringType.IsGenericType ? m.DeclaringType.GetGenericArguments() : null;
            var methodArgs = m.IsGenericMethod ? m.GetGenericArguments() : null;

            int i = 0;
            while (i < il.Length)
            {
                var value = (short)il[i++];
                // Two-byte opcodes start with 0xFE, so bytes FE 01 become 0xFE01, which cast to
                // short is -511, the same number OpCode.Value holds for that opcode.
                if (value == 0xFE && i < il.Length) value = (short)(0xFE00 | il[i++]);
                if (!ops.TryGetValue(value, out var op))
                    return null; // unknown opcode: the rest can't be parsed reliably

                // Each case must advance i by exactly the operand's size, or the next operand byte
                // would be read as an opcode.
                switch (op.OperandType)
                {
                    case OperandType.InlineNone:
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        i += 1;
                        break;
                    case OperandType.InlineVar:
                        i += 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        i += 8;
                        break;
                    case OperandType.InlineSwitch:
                        // A switch operand is a four-byte count followed by that many four-byte
                        // targets, so n = 3 skips 16 bytes.
                        int n = BitConverter.ToInt32(il, i);
                        i += 4 + 4 * n;
                        break;
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                        int token = BitConverter.ToInt32(il, i);
                        i += 4;
                        // A null result is reported by its hex token and an exception by its
                        // innermost message; either one ends the scan.
                        try { if (module.ResolveMember(token, typeArgs, methodArgs) == null) return $"token 0x{token:x8}"; }
                        catch (Exception e) { return e.GetBaseException().Message; }
                        break;
                    default:
                        i += 4; // InlineBrTarget, InlineI, ShortInlineR, InlineString, InlineSig
                        break;
                }
            }
            return null;
        }
    }
}
