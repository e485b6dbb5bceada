/*
 * Keeps a simulated evaluation stack and local variables of DataPiece values while executing a
 * method body from its first instruction. HandleMethodCall passes a call's argument pieces to
 * OnMethodCall. Fork copies the stack and locals into a new interpreter that shares the branch id
 * counter, the taken-branch set and the event handlers, so paths can be followed separately. Log
 * output is prefixed with the branch id so the paths can be told apart.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Melviren.UpdateDictionary.AssemblyScan
{
    public partial class IlInterpreter
    {
        private int _branchId;

        public delegate void MethodCallHandler(MethodReference method, IEnumerable<DataPiece> args);
        public event MethodCallHandler OnMethodCall;

        private class NextIdTracker
        {
            public int Next;

            public NextIdTracker()
            {}
        }

        /// <summary>
        /// Shared by reference between an interpreter and all its forks, so every branch gets a
        /// distinct id.
        /// </summary>
        private NextIdTracker _nextBranchId;

        private DataPiece[] _localVars = new DataPiece[4];
        private Stack<DataPiece> _evalStack = new Stack<DataPiece>();

        /// <summary>
        /// Shared with forks rather than copied, so entries added on one path are visible to every
        /// other path.
        /// </summary>
        private Dictionary<int, bool> _takenBranchesSet = new Dictionary<int, bool>();

        public bool Verbose;

        public IlInterpreter()
        {
            _nextBranchId = new NextIdTracker();
            // A fresh interpreter starts its own counter and takes id 0; Fork then replaces both
            // the counter and the id.
            _branchId = _nextBranchId.Next++;
        }


        public void Execute(MethodBody methodBody)
        {
            Dictionary<int, Ignored> handlerStarts = new Dictionary<int, Ignored>();
            foreach (ExceptionHandler h in methodBody.ExceptionHandlers)
            {
                // Add throws if two handlers share a start offset.
                handlerStarts.Add(h.HandlerStart.Offset, Ignored.Dummy);
            }
            ExecuteFrom(methodBody.Instructions[0], null, 0, handlerStarts);
        }


        private IlInterpreter Fork()
        {
            IlInterpreter fork = new IlInterpreter();
            fork._nextBranchId = _nextBranchId;
            // With a root at id 0, the first fork gets 1 and the second gets 2, since Next
            // advances on the shared tracker.
            fork._branchId = _nextBranchId.Next++;

            fork._takenBranchesSet = _takenBranchesSet;

            fork._localVars = new DataPiece[_localVars.Length];
            for (int i = 0; i < _localVars.Length; i++)
            {
                if (_localVars[i] != null)
                {
                    fork._localVars[i] = _localVars[i].Clone();
                }
                else
                {
                    fork._localVars[i] = null;
                }
            }

            // Push to list-stack to reverse build order.
            List<DataPiece> revList = new List<DataPiece>(_evalStack.Count);
            // Enumerating a stack yields the top first; after the reverse, the constructor pushes
            // the bottom first, so the top ends on top again. For A under B: B, A becomes A, B,
            // which is pushed to give B on top.
            foreach (DataPiece dp in _evalStack)
            {
                revList.Add(dp.Clone());
            }

            // Reverse list and make stack.
            revList.Reverse();
            fork._evalStack = new Stack<DataPiece>(revList);

            fork.OnMethodCall = OnMethodCall;

            fork.Verbose = this.Verbose;

            return fork;
        }

        private void DumpStack()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("   Stack: ");
            foreach (DataPiece dp in _evalStack)
            {
                string dpToString = dp.ToString();
                if (dpToString.Contains("\n"))
                {
                    // Keeps only the first line and closes the bracket, so a multi-line value
                    // stays on one log line.
                    dpToString = dpToString.Substring(0, dpToString.IndexOf('\n')) + " ... >";
                }
                sb.AppendFormat("{0}, ", dpToString);
            }

            Log("{0}", sb.ToString());
        }


        private DataPiece HandleMethodCall(MethodReference calledMethod, IEnumerable<DataPiece> args)
        {
            Log("Calling {0}.{1}, args:",
                calledMethod.DeclaringType.Name,
                calledMethod.Name);
            foreach (DataPiece dp in args)
            {
                Log("   {0}", dp);
            }

            if (OnMethodCall != null)
            {
                OnMethodCall(calledMethod, args);
            }

            // Every call yields an Unknown piece as its result, whatever the called method
            // returns.
            return new DataPiece();
        }

        private DataPiece Pop()
        {
            return _evalStack.Pop();
        }

        private void Push(DataPiece dataPiece)
        {
            _evalStack.Push(dataPiece);
        }


        public void Log(string format, params object[] args)
        {
            if (Verbose)
            {
                Console.WriteLine(this._branchId + "> " + format, args);
            }
        }

        public void Log(Instruction inst, string format, params object[] args)
        {
            if (Verbose)
            {
                Console.Write("{2}> {0:x4}: {1} ", inst.Offset, inst.OpCode, this._branchId);
                Console.WriteLine(format, args);
            }
        }
    }
}
