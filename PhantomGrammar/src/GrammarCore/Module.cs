/*
 * Module is the abstract base for a node in a generation system. It holds the node's input
 * modules, its output expression and grammar, a seedable random source, its state and, when the
 * system tracks history, its execution and input histories. Inputs are written as a
 * space-separated string and resolved by name through the shared context by ParseInputs. Reset
 * returns the module to Waiting and then resets, recursively, every module its execution history
 * records as activated. For input modules, Reset also appends an undo entry that
 * SaveInputHistoryToFile writes out with the other entries.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Phantom.Utils;
using PhantomGrammar.Utils;
using Microsoft.Xna.Framework;
using System.Linq;
using System;
using System.Reflection;

namespace PhantomGrammar.GrammarCore
{
    public struct CheckOutput
    {
        public CheckOutput(string module, string condition)
        {
            Module = module;
            Condition = condition;
        }
        /// <summary>
        /// Splits at the last space: the last word is the module and the rest is the condition. For
        /// example, "count &gt; 3 exit" gives Module "exit" and Condition "count &gt; 3". Trimming
        /// removes the space that Substring(last) keeps. With no space at all, the whole trimmed
        /// text is the module and the condition is empty.
        /// </summary>
        public CheckOutput(string desc)
        {
            int last = desc.LastIndexOf(' ');
            if (last >= 0)
            {
                Module = desc.Substring(last).Trim();
                Condition = desc.Substring(0, last).Trim();
            }
            else
            {
                Module = desc.Trim();
                Condition = "";
            }
        }
        public string Module;
        public string Condition;
    }
    public abstract class Module
    {
        public string Name = "module";
        public ModuleType Type;
        public ModuleState State = ModuleState.Waiting;
        public Vector2 Position;
        public List<Module> Inputs;
        public Random Random = new Random();
        public List<string> Results = new List<string>();
        public List<string> Errors = new List<string>();
        public GenerationSystem Context;
        public int TimeStamp;
        public bool ActivationToken;
        public bool AlwaysStartWithToken;
        public List<ExecutionHistoryItem> ExecutionHistory;
        public List<InputHistoryItem> InputHistory;
        public bool executeModuleFlag = false;
        public Expression PreviousInput;
        protected string inputString = "";
        protected int seed;
        protected Grammar grammar;
        /// <summary>
        /// Setting a grammar also hands it this module's bounds, which are 1000 by 1000 unless a
        /// subclass changes them.
        /// </summary>
        public Grammar Grammar { get { return grammar; } set { grammar = value; grammar.Bounds = bounds; } }
        protected Expression output;
        public Expression Output { get { return output; } set { output = value; } }
        protected Vector2 bounds = new Vector2(1000, 1000);
        public static char[] DisallowedCharacters = new char[] { ' ', '\'', '"' };
        public Module(GenerationSystem system) 
        {
            Context = system;
            Inputs = new List<Module>();
            Position = new Vector2(0, 0);
            // Both history lists exist only when the system tracks history; otherwise they stay
            // null, which is why Reset checks TrackHistory before touching them.
            if (system.TrackHistory)
            {
                ExecutionHistory = new List<ExecutionHistoryItem>();
                InputHistory = new List<InputHistoryItem>();
            }
        }
        /// <summary>
        /// Keeps the seed and replaces the random source, so the same seed reproduces the same
        /// sequence.
        /// </summary>
        public void SeedRandom(int seed)
        {
            this.seed = seed;
            this.Random = new Random(seed);
        }
        public virtual void Execute()
        {
            
        }
        public virtual void ExecuteAsynchronous(Action callback)
        {
            
        }
        public virtual int GetProgress()
        {
            return 0;
        }
        /// <summary>
        /// An empty input string adds nothing. Before version 0.5 the parts are plain names and
        /// blank parts are skipped. From 0.5 on, each part is read as component notation, and only
        /// parts that come out as strings are used as names, so numeric or other values are
        /// ignored.
        /// </summary>
        internal void ParseInputs(float version)
        {
            if (inputString == "")
                return;
            if (version < 0.5)
            {
                string[] parts = inputString.Split(' ');
                for (int j = 0; j < parts.Length; j++)
                {
                    if (parts[j].Trim().Length > 0)
                    {
                        AddInputByName(parts[j]);
                    }
                }
            }
            else
            {
                foreach (string s in StringUtils.Split(inputString, ' '))
                {
                    object value = PhantomComponentNotation.StringToValue(s);
                    if (value is string)
                    {
                        AddInputByName((string)value);
                    }
                }
            }
        }

        /// <summary>
        /// An unknown name adds an error naming both this module and the missing input to the
        /// context's list, and no input is added. Unlike AddInput, this does not skip duplicates.
        /// </summary>
        private void AddInputByName(string name)
        {
            Module module = Context.GetModule(name);
            if (module == null)
            {
                Context.Errors.Add("Module '" + Name + "' has an unknown input '" + name + "'.");
                return;
            }
            Inputs.Add(module);
        }

        /// <summary>
        /// Compares by reference and ignores a module already present, so each module appears at
        /// most once here.
        /// </summary>
        internal void AddInput(Module module)
        {
            for (int i = 0; i < Inputs.Count; i++)
            {
                if (Inputs[i] == module)
                    return;
            }
            Inputs.Add(module);
        }

        /// <summary>
        /// The activated modules are collected before the history is cleared, since clearing it
        /// first would lose them. This module is set to Waiting before those modules are reset. A
        /// module listed in several history items is reset once per listing.
        /// </summary>
        public virtual void Reset()
        {
            // return modules this check activated
            List<Module> toBeReseted = new List<Module>();
            if (Context.TrackHistory)
            {
                for (int i = 0; i < ExecutionHistory.Count; i++)
                {
                    toBeReseted.AddRange(ExecutionHistory[i].ActivatedModules);
                }
                ExecutionHistory.Clear();
                if(Type == ModuleType.Input)
                {
                    addResetInputRule();
                }
            }
            State = ModuleState.Waiting;
            
            for (int i = 0; i < toBeReseted.Count; i++)
            {
                toBeReseted[i].Reset();
            }
        }
        /// <summary>
        /// For each rule of the latest input history entry, builds a rule that sets the same
        /// replace ID from the label that rule produced back to undefined. For example, a change
        /// whose left symbol has replace ID 2 and whose result label is wall yields Reset_2 with
        /// text "2:wall &gt; 2:undefined". Nothing is added when the history is empty.
        /// </summary>
        public void addResetInputRule()
        {
            if (InputHistory.Count > 0)
            {
                InputHistoryItem ihi = new InputHistoryItem(Context.TimeStamp);
                foreach (Rule r in InputHistory.ElementAt(InputHistory.Count - 1).Changes)
                {
                    Rule rule = new Rule(grammar, r.Left.Symbols[0].ReplaceID + ":" + r.Right[0].Expression.Symbols[0].Label + " > " + r.Left.Symbols[0].ReplaceID + ":undefined");
                    rule.Name = "Reset_" + r.Left.Symbols[0].ReplaceID;
                    ihi.Changes.Add(rule);
                }
                ihi.Name = "Reset";
                InputHistory.Add(ihi);
            }
        }
        /// <summary>
        /// Writes one line per history entry, with that entry's rule texts separated by single
        /// spaces; the trailing space is removed before the line break. The file is overwritten.
        /// </summary>
        public void SaveInputHistoryToFile(string fileName)
        {
            StringBuilder sb = new StringBuilder();
            foreach (InputHistoryItem ihi in InputHistory)
            {
                foreach (Rule r in ihi.Changes)
                {
                    sb.Append(r.ToString() + " ");
                }
                sb.Remove(sb.Length - 1, 1);
                sb.AppendLine("");
            }
            File.WriteAllText(fileName, sb.ToString());
        }
    }
}
