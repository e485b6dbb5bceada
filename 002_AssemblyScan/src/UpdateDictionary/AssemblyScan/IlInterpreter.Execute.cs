/*
 * Symbolically runs a method's IL from Mono.Cecil, keeping an evaluation stack of DataPiece values
 * and an array of locals. Strings, small integers, new arrays and locals are tracked as values.
 * Calls are handed to HandleMethodCall with their popped arguments. Every other opcode gets blank
 * pieces sized by its stack behaviour. Each conditional branch, switch target and exception
 * handler start runs on a forked interpreter. The taken-branch set records which of these keys
 * were already forked, so each is entered once.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Melviren.UpdateDictionary.AssemblyScan
{
    public partial class IlInterpreter
    {
        // The values of the handler-start set: only the keys count.
        private enum Ignored
        {
            Dummy
        }

        /// <summary>
        /// Follows one path through the body from inst. exception, when given, is pushed first (the caught
        /// exception of a handler block). Each conditional branch and switch target is followed by a fork,
        /// once; so is each block that starts at handlerStarts, with the locals of the first path that
        /// reaches the instruction before it (the end of its try block).
        /// </summary>
        private void ExecuteFrom(Instruction inst, DataPiece exception, int depth, Dictionary<int, Ignored> handlerStarts)
        {
            // Depth 0 only dispatches. One fork runs the body from the entry, then the sweep below
            // offers every instruction to ForkHandler.
            if (depth == 0)
            {
                // The whole body first; then, from the entry, the blocks that no path got next to (a filter's handler).
                Fork().ExecuteFrom(inst, null, depth + 1, handlerStarts);
                // ForkHandler skips instructions that are not handler starts and keys already
                // taken. So this sweep only starts handlers that no path ran up to, and they begin
                // from this top interpreter's locals.
                for (Instruction handler = inst; handler != null; handler = handler.Next)
                {
                    ForkHandler(handler, depth, handlerStarts);
                }
                return;
            }
            if (exception != null)
            {
                // The caught exception goes on the stack before the handler's first instruction,
                // which usually pops or stores it.
                Push(exception);
            }

            // Per-path record of unconditional jumps. Meeting the same br or leave twice on one
            // path means a loop has closed, so the path ends. The while (true) loop in Forever
            // ends this way.
            Dictionary<int, bool> jumpsTaken = new Dictionary<int, bool>();
            while (inst != null)
            {
                Log(inst, "{0}", inst.Operand);
                if (inst.Next != null)
                {
                    // The handler after inst is forked before inst runs. It gets the state at the
                    // last instruction of its try block, typically a leave, which changes no
                    // locals.
                    ForkHandler(inst.Next, depth, handlerStarts);
                }
                Instruction next = inst.Next;
                switch (inst.OpCode.Code)
                {
                    case Code.Ldstr:
                        Push(new DataPiece((string)inst.Operand));
                        break;
                    case Code.Ldc_I4:
                        Push(new DataPiece((int)inst.Operand));
                        break;
                    case Code.Ldc_I4_S:
                        // Cecil stores this operand as an sbyte. The cast reads it before it is
                        // widened to the int constructor.
                        Push(new DataPiece((sbyte)inst.Operand));
                        break;
                    case Code.Ldc_I4_M1:
                    case Code.Ldc_I4_0:
                    case Code.Ldc_I4_1:
                    case Code.Ldc_I4_2:
                    case Code.Ldc_I4_3:
                    case Code.Ldc_I4_4:
                    case Code.Ldc_I4_5:
                    case Code.Ldc_I4_6:
                    case Code.Ldc_I4_7:
                    case Code.Ldc_I4_8:
                        // Ldc_I4_M1 through Ldc_I4_8 are consecutive in Cecil's Code enum, so the
                        // difference is the constant. Ldc_I4_3 gives 3 and Ldc_I4_M1 gives -1.
                        Push(new DataPiece(inst.OpCode.Code - Code.Ldc_I4_0));
                        break;
                    case Code.Newarr:
                        // The length operand is dropped; the array piece starts empty.
                        Pop();
                        Push(DataPiece.CreateArray());
                        break;
                    case Code.Dup:
                        Push(_evalStack.Peek().Clone());
                        break;
                    case Code.Stloc_0:
                    case Code.Stloc_1:
                    case Code.Stloc_2:
                    case Code.Stloc_3:
                        // Stloc_0 to Stloc_3 are consecutive in Code, so Stloc_2 stores to index
                        // 2.
                        SetLocal(inst.OpCode.Code - Code.Stloc_0, Pop());
                        break;
                    case Code.Stloc:
                    case Code.Stloc_S:
                        SetLocal(((VariableDefinition)inst.Operand).Index, Pop());
                        break;
                    case Code.Ldloc_0:
                    case Code.Ldloc_1:
                    case Code.Ldloc_2:
                    case Code.Ldloc_3:
                        // Same mapping as the stores: Ldloc_1 reads index 1.
                        Push(GetLocal(inst.OpCode.Code - Code.Ldloc_0));
                        break;
                    case Code.Ldloc:
                    case Code.Ldloc_S:
                        Push(GetLocal(((VariableDefinition)inst.Operand).Index));
                        break;
                    case Code.Call:
                    case Code.Callvirt:
                    case Code.Newobj:
                        // ExecuteCall pops the arguments itself, because their count comes from
                        // the method signature, not from StackBehaviour.
                        ExecuteCall(inst);
                        break;
                    case Code.Br:
                    case Code.Br_S:
                    case Code.Leave:
                    case Code.Leave_S:
                        // Unconditional jumps need no fork; the target just replaces the next
                        // instruction. A repeat on this path stops it.
                        if (jumpsTaken.ContainsKey(inst.Offset))
                        {
                            return;
                        }
                        jumpsTaken.Add(inst.Offset, true);
                        next = (Instruction)inst.Operand;
                        break;
                    case Code.Switch:
                        // The switch index is popped. Each target then runs on its own fork, while
                        // this path falls through to the default code.
                        Pop();
                        Instruction[] targets = (Instruction[])inst.Operand;
                        for (int i = 0; i < targets.Length; i++)
                        {
                            // Offsets inside the switch instruction itself: no other branch has them.
                            ForkOnce(inst.Offset + 1 + i, targets[i], depth, handlerStarts);
                        }
                        break;
                    case Code.Ret:
                    case Code.Throw:
                    case Code.Rethrow:
                    case Code.Endfinally:
                    case Code.Endfilter:
                        // These end the path. Code in handler blocks is reached through
                        // ForkHandler, not by following a throw.
                        return;
                    default:
                        // The generic stack effect comes first. A conditional branch then forks to
                        // its target, keyed by its own offset, while this path falls through.
                        PopAndPush(inst);
                        if (inst.OpCode.FlowControl == FlowControl.Cond_Branch)
                        {
                            ForkOnce(inst.Offset, (Instruction)inst.Operand, depth, handlerStarts);
                        }
                        break;
                }
                if (Verbose)
                {
                    DumpStack();
                }
                inst = next;
            }
        }

        private void ForkOnce(int branchKey, Instruction target, int depth, Dictionary<int, Ignored> handlerStarts)
        {
            // Only the first request for a key forks. A loop whose condition branches back is
            // therefore walked once.
            if (!_takenBranchesSet.ContainsKey(branchKey))
            {
                _takenBranchesSet.Add(branchKey, true);
                Fork().ExecuteFrom(target, null, depth + 1, handlerStarts);
            }
        }

        // Keyed below zero, where no branch offset is.
        private void ForkHandler(Instruction handler, int depth, Dictionary<int, Ignored> handlerStarts)
        {
            // -1 - offset maps offset 0 to -1 and offset 12 to -13, so handler keys never meet the
            // non-negative branch keys.
            if (handlerStarts.ContainsKey(handler.Offset) && !_takenBranchesSet.ContainsKey(-1 - handler.Offset))
            {
                _takenBranchesSet.Add(-1 - handler.Offset, true);
                IlInterpreter handlerPath = Fork();
                // A handler begins with an empty evaluation stack apart from the exception, so
                // values from the try path must not carry over.
                handlerPath._evalStack.Clear();
                // A finally or fault block leaves the exception unread below its own values.
                handlerPath.ExecuteFrom(handler, new DataPiece(), depth + 1, handlerStarts);
            }
        }

        private void ExecuteCall(Instruction inst)
        {
            MethodReference method = (MethodReference)inst.Operand;
            DataPiece[] args = new DataPiece[method.Parameters.Count];
            // The last argument is on top, so args fill from the end. For Format(fmt, arr), arr
            // goes to args[1] and then fmt to args[0].
            for (int i = args.Length - 1; i >= 0; i--)
            {
                args[i] = Pop();
            }
            // Instance calls also have their receiver under the arguments. newobj has none,
            // because the object does not exist yet.
            if (method.HasThis && inst.OpCode.Code != Code.Newobj)
            {
                Pop();
            }
            DataPiece result = HandleMethodCall(method, args);
            // A constructor's return type is System.Void, so newobj would otherwise push nothing.
            // A blank piece stands for the new object.
            if (inst.OpCode.Code == Code.Newobj)
            {
                Push(new DataPiece());
            }
            else if (method.ReturnType.FullName != "System.Void")
            {
                Push(result);
            }
        }

        private void PopAndPush(Instruction inst)
        {
            // Each opcode's declared stack behaviour decides how many values are popped. The
            // pieces pushed back carry no value.
            switch (inst.OpCode.StackBehaviourPop)
            {
                case StackBehaviour.Pop0:
                case StackBehaviour.Varpop:
                    break;
                case StackBehaviour.Pop1:
                case StackBehaviour.Popi:
                case StackBehaviour.Popref:
                    Pop();
                    break;
                case StackBehaviour.Popi_popi_popi:
                case StackBehaviour.Popref_popi_popi:
                case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4:
                case StackBehaviour.Popref_popi_popr8:
                case StackBehaviour.Popref_popi_popref:
                    Pop();
                    Pop();
                    Pop();
                    break;
                case StackBehaviour.PopAll:
                    _evalStack.Clear();
                    break;
                // Remaining pop behaviours take two values, such as Pop1_pop1 or Popi_popi for
                // binary arithmetic and two-operand branches.
                default:
                    Pop();
                    Pop();
                    break;
            }
            switch (inst.OpCode.StackBehaviourPush)
            {
                case StackBehaviour.Push0:
                case StackBehaviour.Varpush:
                    break;
                case StackBehaviour.Push1_push1:
                    Push(new DataPiece());
                    Push(new DataPiece());
                    break;
                default:
                    Push(new DataPiece());
                    break;
            }
        }

        private DataPiece GetLocal(int index)
        {
            // A local that was never stored, or lies past the array, reads as a blank piece. A
            // stored one is returned as a clone.
            if (index < _localVars.Length && _localVars[index] != null)
            {
                return _localVars[index].Clone();
            }
            return new DataPiece();
        }

        private void SetLocal(int index, DataPiece value)
        {
            // The array grows on demand. Storing to index 4 in an empty array resizes it to length
            // 5, leaving slots 0 to 3 null until set.
            if (index >= _localVars.Length)
            {
                Array.Resize(ref _localVars, index + 1);
            }
            _localVars[index] = value;
        }
    }
}
