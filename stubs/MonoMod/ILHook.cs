// Stand-in for the mod loader's MonoMod (MonoMod.Cil, MonoMod.RuntimeDetour): IL rewriting carried out as a Lib.Harmony transpiler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After, AfterLabel }

    public sealed class Instruction
    {
        private readonly ILContext context;
        internal readonly CodeInstruction Code;
        internal Instruction(ILContext context, CodeInstruction code) { this.context = context; Code = code; }

        public OpCode OpCode { get => Code.opcode; set => Code.opcode = value; }
        public object Operand { get => Code.operand; set => Code.operand = value; }
        public Instruction Previous => context.At(context.Instrs.IndexOf(this) - 1);
        public Instruction Next => context.At(context.Instrs.IndexOf(this) + 1);
        public override string ToString() => Code.ToString();
    }

    public sealed class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public MethodBase Method { get; }
        public List<Instruction> Instrs { get; }

        internal ILContext(MethodBase method, IEnumerable<CodeInstruction> code)
        {
            Method = method;
            Instrs = code.Select(c => new Instruction(this, c)).ToList();
        }

        internal Instruction At(int index) => index >= 0 && index < Instrs.Count ? Instrs[index] : null;
    }

    /// <summary>
    /// The cursor stands between Prev and Next; emitted instructions go in there and the cursor
    /// moves past them.
    /// </summary>
    public sealed class ILCursor
    {
        private readonly ILContext context;
        public int Index { get; set; }
        public ILCursor(ILContext context) { this.context = context; }

        public Instruction Prev => context.At(Index - 1);
        public Instruction Next => context.At(Index);

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (int start = Index; start + predicates.Length <= context.Instrs.Count; start++)
            {
                if (Enumerable.Range(0, predicates.Length).All(i => predicates[i](context.Instrs[start + i])))
                {
                    // AfterLabel stops at the start of the match just like Before; in MonoMod it
                    // also moves labels that target that instruction onto the cursor, which this
                    // stub never does.
                    Index = moveType == MoveType.After ? start + predicates.Length : start;
                    return true;
                }
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode) => Insert(new CodeInstruction(opcode));
        public ILCursor Emit(OpCode opcode, FieldInfo field) => Insert(new CodeInstruction(opcode, field));

        /// <summary>
        /// Only a static method can be emitted: it is called directly, with the stack as its
        /// arguments.
        /// </summary>
        public ILCursor EmitDelegate<T>(T callback) where T : Delegate
        {
            if (callback.Target != null || !callback.Method.IsStatic)
                throw new NotSupportedException("EmitDelegate takes a static method only");
            return Insert(new CodeInstruction(OpCodes.Call, callback.Method));
        }

        private ILCursor Insert(CodeInstruction code)
        {
            context.Instrs.Insert(Index++, new Instruction(context, code));
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdarg(this Instruction instr, int value)
        {
            OpCode op = instr.OpCode;
            int? index = op == OpCodes.Ldarg_0 ? 0 : op == OpCodes.Ldarg_1 ? 1 : op == OpCodes.Ldarg_2 ? 2 :
                op == OpCodes.Ldarg_3 ? 3 : op == OpCodes.Ldarg || op == OpCodes.Ldarg_S ? Convert.ToInt32(instr.Operand) : (int?)null;
            return index == value;
        }

        public static bool MatchLdfld<T>(this Instruction instr, string name) =>
            instr.OpCode == OpCodes.Ldfld && instr.Operand is FieldInfo field &&
            field.DeclaringType == typeof(T) && field.Name == name;
    }
}

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// Hands the method's instructions to the manipulator through a Harmony transpiler and runs
    /// what it leaves. An exception from the manipulator comes out of the constructor, and Dispose
    /// removes the rewrite.
    /// </summary>
    public sealed class ILHook : IDisposable
    {
        private static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new Dictionary<MethodBase, ILContext.Manipulator>();
        private static int count;
        private readonly Harmony harmony = new Harmony("monomod.ilhook." + ++count);
        private MethodBase method;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            this.method = method;
            // Manipulators are stored per method, so a second ILHook on the same method replaces
            // the first one's manipulator and both Harmony transpilers then run the later one,
            // whereas MonoMod applies each hook's own manipulator.
            manipulators[method] = manipulator;
            try
            {
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook), nameof(Transpile)));
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var context = new ILContext(original, instructions);
            manipulators[original](context);
            return context.Instrs.Select(i => i.Code).ToList();
        }

        public void Dispose()
        {
            if (method == null) return;
            manipulators.Remove(method);
            harmony.UnpatchAll(harmony.Id);
            method = null;
        }
    }
}
