/*
 * A module that evaluates a heuristic expression on the output of its most recently executed
 * input, then hands activation tokens to downstream modules whose conditions match the result.
 * ToString writes a block of "key: value" lines. ParseStrings reads that block back up to a blank
 * line, but keeps the inputs and outputs as raw strings; ParseOutputs must run afterwards to turn
 * the output string into CheckOutput entries. Execute runs CreateInput, DoCheck and
 * EvaluateOutputs in that order, stamping the module with the context's shared counter so later
 * checks can tell which input ran last.
 */
using System.Collections.Generic;
using System.IO;
using Phantom.Utils;
using PhantomGrammar.Utils;
using Microsoft.Xna.Framework;
using System.Linq;
using System;
using System.Reflection;

namespace PhantomGrammar.GrammarCore
{
    public class Check : Module
    {
        public string Heuristic = "";
        public object Result;
        public List<CheckOutput> Outputs;
        private string outputString;

        public Check(GenerationSystem system) : base(system)
        {
            Outputs = new List<CheckOutput>();
            // A default graph output and grammar give the heuristic something to evaluate before
            // any input has run.
            Output = new Expression(system.DefaultGenerator, PhantomGrammar.GrammarCore.Expression.TypeString(ExpressionType.Graph) + "Start(x=0,y=0)");
            Grammar = new Grammar(ExpressionType.Graph, system.DefaultGenerator);
        }
        public override string ToString()
        {
            if (Context.Filename == null || Context.Filename == "")
            {
                // without a file name, use the location of the executing assembly
                Context.Filename = Assembly.GetExecutingAssembly().Location;
            }
            string basePath = Path.GetDirectoryName(Context.Filename) + "\\";
            
            // Fields are written in the same "key: value" form that ParseStrings reads. A line is
            // omitted when it would be empty, and the alwaysStartWithToken line is written only
            // when the flag is true.
            string outp = "check:\nname: " + PhantomComponentNotation.ValueToString(Name) + "\n";
            outp +="position: " + PhantomComponentNotation.ValueToString(Position) + "\n";
            if (Inputs.Count > 0)
            {
                outp+="inputs:"  ;
                for (int i = 0; i < Inputs.Count; i++)
                    outp +=" " + PhantomComponentNotation.ValueToString(Inputs[i].Name);
                outp += "\n";
            }
            outp += "heuristic: " +  Heuristic + "\n";
            if (AlwaysStartWithToken) outp += "alwaysStartWithToken: true\n";
            if(Outputs.Count > 0) 
            {
                outp += "outputs: ";

                for (int i = 0; i < Outputs.Count; i++)
                {
                    if (i > 0)
                    {
                        // Outputs are joined as "module: condition" pairs separated by ", ", which
                        // ParseOutputs splits first on commas and then on the colon.
                        outp += ", " + PhantomComponentNotation.ValueToString(Outputs[i].Module) + ": " + Outputs[i].Condition;
                    }
                    else
                        outp += PhantomComponentNotation.ValueToString(Outputs[i].Module) + ": " + Outputs[i].Condition;
                }
                outp += "\n";
            }
            return outp;
        }
        public void ParseStrings(List<string> data, ref int index, float version)
        {
            // Everything is reset before reading, so fields missing from the block keep their
            // defaults instead of earlier values.
            Inputs = new List<Module>();
            Outputs = new List<CheckOutput>();
            outputString = "";
            inputString = "";
            State = ModuleState.Waiting;
            AlwaysStartWithToken = false;
            string basePath = Path.GetDirectoryName(Context.Filename) + "\\";

            // Files older than version 0.5 store the name as raw text; newer files store it in
            // component notation and also accept the heuristic and alwaysStartWithToken keys.
            if (version < 0.5f)
            {
                while (index < data.Count)
                {
                    // Reading stops at the first blank line and leaves index on that line, so the
                    // caller continues from the next block. If data runs out first, index ends at
                    // data.Count.
                    if (data[index] == "")
                        return;
                    if (data[index].StartsWith("name: "))
                        Name = data[index].Substring(6);
                    if (data[index].StartsWith("position: "))
                        Position = (Vector2)PhantomComponentNotation.StringToValue(data[index].Substring(10));
                    if (data[index].StartsWith("inputs: "))
                        inputString = data[index].Substring(8);
                    if (data[index].StartsWith("outputs: "))
                        outputString = data[index].Substring(9);
                    // Both "assert: " and "heuristic: " set the heuristic; when both appear, the
                    // later line wins.
                    if (data[index].StartsWith("assert: "))
                        Heuristic = data[index].Substring(8);
                    ++index;
                }
            }
            else
            {
                while (index < data.Count)
                {
                    if (data[index] == "")
                        return;
                    if (data[index].StartsWith("name: "))
                        Name = (string)PhantomComponentNotation.StringToValue(data[index].Substring(6));
                    if (data[index].StartsWith("position: "))
                        Position = (Vector2)PhantomComponentNotation.StringToValue(data[index].Substring(10));
                    if (data[index].StartsWith("inputs: "))
                        inputString = data[index].Substring(8);
                    if (data[index].StartsWith("outputs: "))
                        outputString = data[index].Substring(9);
                    if (data[index].StartsWith("assert: "))
                        Heuristic = data[index].Substring(8);
                    if (data[index].StartsWith("heuristic: "))
                        Heuristic = data[index].Substring(11);
                    if (data[index].StartsWith("alwaysStartWithToken: true")) AlwaysStartWithToken = true;
                    ++index;
                }
            }
        }
        internal void ParseOutputs(float version)
        {
            // An empty output string leaves Outputs empty, so a check without outputs ends up
            // Failed in EvaluateOutputs.
            if (outputString == "")
                return; // nothing entered

            
            if (version < 0.5)
            {
                string[] parts = outputString.Split(',');                
                for (int j = 0; j < parts.Length; j++)
                {
                    if (parts[j].Trim().Length > 0)
                    {
                        // Old format: a comma list in which each non-blank trimmed entry becomes
                        // one output.
                        Outputs.Add(new CheckOutput(parts[j].Trim()));
                    }
                }
            }
            else
            {
                foreach (string s in StringUtils.Split(outputString, ','))
                {
                    // New format: each comma-separated piece must contain a colon, and its first
                    // part must parse to a string module name; the second part becomes the
                    // condition. Pieces that do not meet this are dropped.
                    string[] ss = StringUtils.Split(s, ':').ToArray();
                    if (ss.Length > 1)
                    {
                        object value = PhantomComponentNotation.StringToValue(ss[0]);
                        if (value is string)
                        {
                            Outputs.Add(new CheckOutput((string)value, ss[1]));
                        }
                    }
                }
            }
        }
        public override void Execute()
        {
            // An abort request returns before any state, timestamp or history changes.
            if (Context.RequestAbort) return;
            State = ModuleState.Executing;
            // The shared counter grows with each execution, so the module that ran last always
            // holds the highest timestamp, which CreateInput relies on.
            Context.TimeStamp++;
            TimeStamp = Context.TimeStamp;
            if (Context.TrackHistory)
            {
                // The history item is added before CreateInput so that CreateInput and
                // EvaluateOutputs can record into the last entry.
                ExecutionHistory.Add(new ExecutionHistoryItem(Context.TimeStamp));              
            }
            CreateInput();
            // run heuristic
            DoCheck();
            EvaluateOutputs();
            ActivationToken = false;
        }

        private void EvaluateOutputs()
        {
            int count = 0;
            for (int i = 0; i < Outputs.Count; i++)
            {
                string condition = Outputs[i].Condition;
                if (condition != "")
                {
                    // A condition that mentions "result" has every occurrence replaced by the
                    // serialized result; otherwise the result is prefixed. With Result 5, ">3"
                    // becomes "5>3", and "result*2==10" becomes "5*2==10".
                    int start = condition.IndexOf("result");
                    if (start >= 0)
                    {
                        condition = condition.Replace("result", PhantomComponentNotation.ValueToString(Result));
                    }
                    else
                        condition = PhantomComponentNotation.ValueToString(Result) + condition;

                    object b = Evaluator.Evaluate(condition, this, Output);
                    // A non-boolean evaluation counts as false, and several conditional outputs
                    // can fire on one run.
                    bool boolResult = b is bool ? ((bool)b) : false;
                    if (boolResult)
                    {
                        Module target = Context.GetModule(Outputs[i].Module);
                        if (Context.TrackHistory)
                        {
                            ExecutionHistory[ExecutionHistory.Count - 1].ActivatedModules.Add(target);
                        }
                        target.ActivationToken = true;
                        count++;
                    }
                }
            }

            // Outputs with an empty condition act as a default branch: they fire only when no
            // conditional output matched, and then all of them fire.
            if (count == 0)
            {
                for (int i = 0; i < Outputs.Count; i++)
                {
                    string condition = Outputs[i].Condition;

                    if (condition == "")
                    {
                        Module target = Context.GetModule(Outputs[i].Module);
                        if (Context.TrackHistory)
                        {
                            ExecutionHistory[ExecutionHistory.Count - 1].ActivatedModules.Add(target);
                        }
                        target.ActivationToken = true;
                        count++;
                    }
                }
            }
            // With no activated target the check is Failed; otherwise it is Done.
            if (count == 0)
            {
                State = ModuleState.Failed;
            }
            else
            {
                State = ModuleState.Done;
            }
        }

        public void CreateInput()
        {
            // get most recently executed input (i.e. highest timestamp)
            int lastTimestamp = -1;
            Module lastModule = null;
            for (int i = 0; i < Inputs.Count; i++)
            {
                // The strict comparison keeps the earlier input on ties, and inputs whose
                // timestamp is -1 or lower are never chosen.
                if (Inputs[i].TimeStamp > lastTimestamp)
                {
                    lastModule = Inputs[i];
                    lastTimestamp = Inputs[i].TimeStamp;
                }
            }
            // With no eligible input, Output and Grammar keep their previous values, or the
            // constructor's defaults.
            if (lastModule != null)
            {
                this.Output = lastModule.Output;
                this.Grammar = lastModule.Grammar;
                if (Context.TrackHistory && ExecutionHistory.Count>0)
                    ExecutionHistory[ExecutionHistory.Count-1].Input = lastModule.Output;
            }
        }
        public override void ExecuteAsynchronous(Action callback)
        {
            Asynchrony.Instance.Create(Execute, callback).Start();
        }

        public void DoCheck()
        {
            // The heuristic is evaluated against this module and the current Output; its value is
            // what EvaluateOutputs compares.
            Result = Evaluator.Evaluate(Heuristic, this, Output);
        }

        internal void AddOutput(string target)
        {
            // A target already present is left as it is, so each module appears at most once when
            // added here. A new output has an empty condition and so acts as a default branch.
            for (int i = Outputs.Count - 1; i >= 0; i--)
            {
                if (Outputs[i].Module == target)
                    return;
            }
            Outputs.Add(new CheckOutput(target, ""));
        }
        
        internal void RemoveOutput(string target)
        {
            // Iterating backwards lets RemoveAt run without skipping entries, so every output for
            // the target is removed.
            for (int i = Outputs.Count - 1; i >= 0; i--)
            {
                if (Outputs[i].Module == target)
                {
                    Outputs.RemoveAt(i);
                }
            }
        }

        internal void RenameOutput(string oldName, string newName)
        {
            for (int i = 0; i < Outputs.Count; i++)
            {
                if (Outputs[i].Module == oldName)
                {
                    // The entry is replaced, keeping its condition, so only the target name
                    // changes.
                    Outputs[i] = new CheckOutput(newName, Outputs[i].Condition);
                }
            }
        }
    }
}
