#define TRACE

namespace PhantomGrammar.GrammarCore
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System.IO;
    using System.Diagnostics;
    using Utils;
    using Phantom.Utils;

    // The module that controls all generation modules.
    // This class stores all generation modules in a dictionary
    // and runs the execution until all iterations are done.
    // One instance represents one generation system, module writing supplant
    // is possible by executing the module parsing directly on a new
    // GenerationSystem instance or by using OpenFromFile etc.
    public class GenerationSystem
    {

        // The parsing version used by this phantom grammar
        public const float Version = 0.5f;

        // The parsing version used by this phantom grammar
        public static float ParsingVersion = 0.5f;

        // File the grammar was loaded from or will be saved to
        public string Filename = ""; 

        // The context (meaning the directory) the grammar is in
        public string FileContext = ""; 
        private Random random = new Random();
        private string seed = "";

        // The background color for generated maps
        public static Color BackgroundColor = Phantom.Misc.PhantomUtils.ToColor(6320256);

        public Dictionary<string, string> Options;

        // The font that should be used for results of GenerationModules
        public SpriteFont Font;

        // The modules of this generation system by name
        private Dictionary<string, Module> modules;

        // The generation module that should be used when editing a design
        private GenerationModule designGenerator;

        // Default generation module for initial execution
        public GenerationModule DefaultGenerator;

        // The symbol graph showing the controlflow
        public Expression Design;

        // The grammar used as result of all modules
        public Grammar Grammar;

        // Rng was seeded
        private bool seeded = false;

        public int TimeStamp = 0;

        // Request aborting execution
        public bool RequestAbort = false;

        // Number of finished modules after ending execution
        private int finishedModules;

        // The last active module
        public Module ActiveModule;

        // The data registers of the generation run
        // ReSharper disable once InconsistentNaming
        public Dictionary<string, object> Registers;

        // The initial register values
        // ReSharper disable once InconsistentNaming
        private Dictionary<string, object> initialRegisters;

        // Component that results get send to
        public Phantom.Core.Component MessageTarget;

        // Save the input that was selected by the user when traversing the design
        internal bool TrackHistory;

        // Save the users answer for each input solver to be able to step backwards
        public List<List<string>> HistoryOptions;

        // Generation options
        public List<Tuple<string, float>> Weights;

        // Display performance profile
        public bool MeasurePerformance;

        public List<string> Results = new List<string>(); // additional messages (debug purposes  etc)

        // Error List
        public List<string> Errors = new List<string>();

        // The final output expression read by the editor
        public Expression Output;

        // Constructor for instance using no history
        public GenerationSystem() : this(null, false)
        {
        }

        // Constructor for instance using selected font only
        public GenerationSystem(SpriteFont font) : this(font, false)
        {
        }

        // Constructor for instance using history and selected font
        public GenerationSystem(SpriteFont font, bool trackHistory)
        {
            this.Options = new Dictionary<string, string>();
            // Set given font
            this.Font = font;
            
            // Set track history
            this.TrackHistory = trackHistory;

            // Initialize list of dictionaries if required
            // Dictionary of at least 5 inputSolvers (for optional use)
            // The All option is required for initial execution
            if (this.TrackHistory)
            {
                this.HistoryOptions = new List<List<string>>();
                for (int i = 0; i < 5; i++)
                {
                    this.HistoryOptions.Add(new List<string>());
                    this.HistoryOptions[i].Add("all");
                }
            }

            this.Weights = new List<Tuple<string, float>>();
            this.Weights.Add(new Tuple<string, float>("Same Index", 10));
            this.Weights.Add(new Tuple<string, float>("Same Column", 5));
            this.Weights.Add(new Tuple<string, float>("Same Row", 5));
            this.Weights.Add(new Tuple<string, float>("Proximity", 5));

            // Clears the generation system so it can handle data
            this.Clear();
        }

        // Clear this generation system
        public void Clear()
        {
            this.Filename = "";
            this.FileContext = "";
            this.modules = new Dictionary<string, Module>();
            this.designGenerator = new GenerationModule(this);
            this.DefaultGenerator = new GenerationModule(this);
            this.DefaultGenerator.ShowMembers = false;
            this.Grammar = new Grammar(ExpressionType.Graph, this.designGenerator);
            this.Grammar.Alphabet = new Expression(this.designGenerator, "GRAPH Mod(size=40) Chk(size=30f,shape=\"diamond\",fill=#000000,color=#ffffff) edge(0,0,strength=0f)");
            this.Design = new Expression(this.designGenerator, ExpressionType.Graph);
            this.Registers = new Dictionary<string, object>();
            this.initialRegisters = new Dictionary<string, object>();
            this.Options = new Dictionary<string, string>();
        }

        public override string ToString()
        {
            string moduleString = "";
            moduleString += "version: " + PhantomComponentNotation.ValueToString(Version) + "\n";
            moduleString += "bgColor: " + PhantomComponentNotation.ValueToString(BackgroundColor) + "\n";
            if (this.seeded)
            {
                moduleString += "random: " + this.seed + "\n";
            }
            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                moduleString += item.Value.ToString() + "\n";
            }

            foreach (KeyValuePair<string, object> register in Registers)
            {
                object o = register.Value;
                if (initialRegisters.ContainsKey(register.Key))
                {
                    o = initialRegisters[register.Key];
                }
                moduleString += "register: " + register.Key + " " + PhantomComponentNotation.ValueToString(o) + "\n";
            }

            foreach (KeyValuePair<string, string> item in this.Options)
            {
                moduleString += "option: " + item.Key + " " + item.Value + "\n";
            }

            return moduleString;
        }

        // Save this generation system to the given filename
        public void SaveToFile(string filename)
        {
            this.Filename = filename;
            if (this.Filename.EndsWith(".dll"))
            {
                this.Filename = "temp.ldp";
            }
            File.WriteAllText(this.Filename, this.ToString());
            this.FileContext = System.IO.Path.GetFullPath(this.Filename);
            this.FileContext = System.IO.Path.GetDirectoryName(this.FileContext);
            this.FileContext += "\\";
            this.Results.Add("File saved.");
        }

        // Open a generation system from given filename
        public void OpenFromFile(string filename)
        {
            if (File.Exists(filename))
            {
                this.Clear();
                this.Randomize();
                this.Filename = filename;
                this.FileContext = System.IO.Path.GetFullPath(this.Filename);
                this.FileContext = System.IO.Path.GetDirectoryName(this.FileContext);
                this.FileContext += "\\";
                this.ParseStrings(File.ReadAllLines(filename));
                this.Results.Add("File opened.");
            }
        }

        // Parse a generation system from given string array
        public void ParseStrings(string[] s)
        {
            float version = 0f;

            List<string> strings = new List<string>(s);
            for (int i = 0; i < strings.Count; i++)
            {
                if (strings[i].StartsWith("version: "))
                {
                    version = (float)PhantomComponentNotation.StringToValue(strings[i].Substring(9));
                }
                if (strings[i].StartsWith("bgColor: "))
                {
                    BackgroundColor = (Color)PhantomComponentNotation.StringToValue(strings[i].Substring(9));
                }
                if (strings[i].StartsWith("random: "))
                {
                    this.SetSeed(strings[i].Substring(8));
                }
                else if (strings[i].StartsWith("module:"))
                {
                    i++;
                    GenerationModule m = new GenerationModule(this);
                    m.ParseStrings(strings, ref i, version);
                    this.modules[m.Name] = m;
                }
                else if (strings[i].StartsWith("check:"))
                {
                    i++;
                    Check m = new Check(this);
                    m.ParseStrings(strings, ref i, version);
                    this.modules[m.Name] = m;
                }
                else if (strings[i].StartsWith("register: "))
                {
                    string[] reg = strings[i].Split(' ');
                    if (reg.Length > 2)
                    {
                        if (version < 0.5)
                        {
                            object value = PhantomComponentNotation.StringToValue(strings[i].Substring(reg[0].Length + reg[1].Length + 2));
                            if (value == null)
                            {
                                value = strings[i].Substring(reg[0].Length + reg[1].Length + 2);
                            }

                            this.SetRegister(reg[1], value);
                        }
                        else
                        {
                            this.SetRegister(reg[1], PhantomComponentNotation.StringToValue(strings[i].Substring(reg[0].Length + reg[1].Length + 2)));
                        }
                    }
                }
                else if (strings[i].StartsWith("option: "))
                {
                    string[] reg = strings[i].Split(' ');
                    if (reg.Length > 2)
                    {
                        this.Options[reg[1]] = strings[i].Substring(reg[0].Length + reg[1].Length + 2);
                    }
                }
            }

            // Parsing module connections
            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                item.Value.ParseInputs(version);
                if (item.Value is Check)
                {
                    (item.Value as Check).ParseOutputs(version);
                }
            }

            this.Design = new Expression(this.designGenerator, ExpressionType.Graph);

            // Create Symbols
            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                if (item.Value is GenerationModule)
                {
                    new Symbol(this.Design, "Mod(x=" + PhantomComponentNotation.ValueToString(item.Value.Position.X) + " ,y=" + PhantomComponentNotation.ValueToString(item.Value.Position.Y) + ", module=\"" + item.Value.Name + "\")", true);
                }
                else
                {
                    new Symbol(this.Design, "Chk(x=" + PhantomComponentNotation.ValueToString(item.Value.Position.X) + " ,y=" + PhantomComponentNotation.ValueToString(item.Value.Position.Y) + ", module=\"" + item.Value.Name + "\")", true);
                }
            }

            // Create Connections
            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                Symbol next = this.GetNode(item.Value.Name);
                for (int i = 0; i < item.Value.Inputs.Count; i++)
                {
                    Symbol current = this.GetNode(item.Value.Inputs[i].Name);
                    if (current != null)
                    {
                        Symbol edge = new Symbol(this.Design, "edge", false);
                        edge.Start = current;
                        edge.End = next;
                        edge.Type = SymbolType.Edge;
                    }
                }
            }

            this.Design.CreateInputsAndOutputs();
            if (version < 0.5)
            {
                // correct previous filetype
                if (this.Filename != "" && this.Filename != null)
                {
                    this.SaveToFile(this.Filename);
                }
            }
        }

        public string GetOption(string option, string defaultValue)
        {
            if (Options.ContainsKey(option))
            {
                return Options[option];
            }
            return defaultValue;
        }

        // Get node in edit model for given module
        private Symbol GetNode(string moduleName)
        {
            for (int i = 0; i < this.Design.Symbols.Count; i++)
            {
                if (this.Design.Symbols[i].GetMemberValue("module", "") == moduleName)
                {
                    return this.Design.Symbols[i];
                }
            }

            return null;
        }

        // Update the current state of all modules.
        // Call before selecting next active module
        public void CheckState()
        {
            bool recheck = false;
            this.finishedModules = 0;

            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                int activeInputs = 0;
                int inputs = 0;
                int inputChecks = 0;
                for (int i = 0; i < item.Value.Inputs.Count; i++)
                {
                    if (item.Value.Inputs[i] is GenerationModule)
                    {
                        inputs++;
                        if (item.Value.Inputs[i].State == ModuleState.Finished)
                        {
                            activeInputs++;
                        }
                    }
                    else if (item.Value.Inputs[i] is Check)
                    {
                        inputChecks++;
                    }
                }

                if (item.Value.State == ModuleState.Finished)
                {
                    this.finishedModules++;
                }

                if (item.Value is GenerationModule)
                {
                    // Node is not ready to execute
                    if ((inputs > 0) && (activeInputs < inputs))
                    {
                        if (item.Value.State == ModuleState.Finished)
                        {
                            recheck = true;
                        }
                        item.Value.State = ModuleState.Waiting;
                    }
                    else if (( ( inputs + inputChecks) == 0) || ( ( inputs > 0) && (inputs == activeInputs)))
                    {
                        // Module without inputs is sending to other node(s) so node is now ready
                        // Module which got its tokens from checks reset themselves after iteration
                        if (item.Value.State == ModuleState.Waiting)
                        {
                            item.Value.ActivationToken = true;
                        }
                    }
                }
                else if (item.Value is Check) // check node
                {
                    // Check node is activated if at least on parent is either:
                    // a. a generation module that has finished its iteration
                    // b. a check module waiting for execution or has finished execution
                    if ((activeInputs > 0) || ((inputs == 0) && (inputChecks == 0)))
                    {
                        if (item.Value.State == ModuleState.Waiting)
                        {
                            item.Value.ActivationToken = true;
                            continue;
                        }
                    }
                    
                    // Check node is waiting if all parents are checks, but at least one check is not executed
                    // Check node is not reset even when no token is active to ensure initial generation module iteration is
                    // not executed more than once
                    if ((activeInputs == 0) && (inputChecks == 0) && (inputs > 0))
                    {
                        if (item.Value.State == ModuleState.Finished)
                        {
                            recheck = true;
                        }
                        item.Value.State = ModuleState.Waiting;
                    }
                }
            }

            // Node states changed so recheck all others again
            if (recheck)
            {
                this.CheckState();
            }
        }

        // Resets the grammar engine to its initial state
        public void Reset()
        {
            this.Reset(false);
        }

        // some solvers need to ignore user input, such as input tracking, therefore we may not
        // wipe the input history
        public void Reset(bool resetUserInput)
        {
            if (this.seeded)
            {
                this.random = new Random(this.seed.GetHashCode());
            }
            else
            {
                this.random = new Random();
            }

            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                item.Value.SeedRandom(random.Next());
                item.Value.State = ModuleState.Waiting;
                item.Value.TimeStamp = 0;
                item.Value.Results.Clear();
                item.Value.Errors.Clear();
                if (this.TrackHistory)
                {
                    item.Value.ExecutionHistory.Clear();
                    if (item.Value.Type == ModuleType.Input)
                    {
                        if (resetUserInput)
                        { 
                            item.Value.InputHistory.Clear();
                        }
                        else
                        {
                            item.Value.addResetInputRule();
                        }
                    }
                }

                item.Value.ActivationToken = item.Value.AlwaysStartWithToken;
                if (resetUserInput)
                {
                    item.Value.PreviousInput = null;
                }
            } // end foreach modules

            foreach (KeyValuePair<string, object> item in this.initialRegisters)
            {
                Registers[item.Key] = item.Value;
            }

            this.TimeStamp = 0;
            this.CheckState();
            this.Results.Clear();
            this.Errors.Clear();
        }

        // Execute all modules until no more can be executed
        public Module Execute()
        {
            return this.Execute(null);
        }

        // Execute all modules until no more can be executed
        public Module Execute(Module last)
        {
            if (this.RequestAbort)
            {
                return last;
            }

            Module m = this.Iterate();

            if (m == null)
            {
                return last;
            }

            if (m.State == ModuleState.Editing)
            {
                return m;
            }

            this.CheckState();

            if (m != null)
            {
                last = m;
                if (this.TimeStamp > 1000)
                {
                    this.Errors.Add("Execution exceeded 1000 steps!");
                    return last;
                }
                return this.Execute(last);
            }
            return last;
        }

        #region Manual Execution

        // Returns this.activeModule progress
        public int GetProgress()
        {
            if (this.ActiveModule == null)
            {
                return 100;
            }

            return this.ActiveModule.GetProgress();
        }

        // Returns total nodes progress
        public int GetTotalProgress()
        {
            if (this.ActiveModule == null)
            {
                return 100;
            }
            float moduleWorth = 100f / this.modules.Count;
            float progress = moduleWorth * this.finishedModules;
            return (int)(progress + ((moduleWorth * this.ActiveModule.GetProgress()) * 0.01f));
        }

        // Execute a single module and return it. Executes module with token, resets its token and passes tokens to outputs
        public Module Iterate()
        {
            this.CheckFirstIteration();

            this.ActiveModule = null;
            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                if (item.Value.ActivationToken)
                {
                    if (item.Value.Type != ModuleType.Input)
                    {
                        this.ActiveModule = item.Value;
                        item.Value.State = ModuleState.Executing;
                        string span = "";
                        if (this.MeasurePerformance)
                        {
                            span = this.TimeStamp.ToString();
                            while (span.Length < 3)
                            {
                                span = "0" + span;
                            }
                            span += " " + item.Value.Name;
                            Profiler.Begin(span);
                        }

                        item.Value.Execute();
                        if (this.MeasurePerformance)
                        {
                            Profiler.End(span);
                        }

                        if (this.ActiveModule != null)
                        {
                            if (this.ActiveModule.Errors.Count > 0)
                            {
                                this.ActiveModule.Context.Errors.AddRange(this.ActiveModule.Errors);
                                this.ActiveModule.Errors.Clear();
                            }
                        }

                        this.Output = item.Value.Output;
                        break;
                    }
                    else
                    {
                        item.Value.State = ModuleState.Editing;
                        this.ActiveModule = item.Value;
                        break;
                    }

                }
            }
            return this.ActiveModule;
        }

        private bool CheckFirstIteration()
        {
            bool isFirstIteration = true;
            foreach (KeyValuePair<string, Module> module in this.modules)
            {
                if (module.Value.State != ModuleState.Waiting)
                {
                    isFirstIteration = false;
                    break;
                }
            }

            if (isFirstIteration)
            {
                Trace.WriteLine("Storing initial register values");
                this.initialRegisters.Clear();
                foreach (KeyValuePair<string, object> item in this.Registers)
                {
                    this.initialRegisters[item.Key] = item.Value;
                }
            }

            return isFirstIteration;
        }

        // When a module calls this function all other modules with the calling module
        // in their inputs are activated. Should ONLY be called from GenerationModule instance
        public void PassToken(Module origin)
        {
            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                int inputs = 0;
                int finished = 0;
                bool dependant = false;
                for (int i = 0; i < item.Value.Inputs.Count; i++)
                {
                    if (item.Value.Inputs[i] is GenerationModule)
                    {
                        inputs++;
                        if (item.Value.Inputs[i].State == ModuleState.Finished)
                        {
                            finished++;
                        }
                    }
                    if (item.Value.Inputs[i] == origin)
                    {
                        dependant = true;
                    }
                }

                if (dependant)
                {
                    if ((finished == inputs) || (item.Value is Check))
                    {
                        if (TrackHistory && origin.ExecutionHistory.Count > 0)
                        {
                            origin.ExecutionHistory[origin.ExecutionHistory.Count - 1].ActivatedModules.Add(item.Value);
                        }

                        item.Value.ActivationToken = true;
                    }
                }
            }
        }

        // Returns the first active module    
        public Module GetNextModule()
        {
            this.ActiveModule = null;
            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                if (item.Value.ActivationToken)
                {
                    this.ActiveModule = item.Value;
                    break;
                }
            }

            return this.ActiveModule;
        }

        #endregion

        #region Modules

        // Returns the module with given name. May return null
        public Module GetModule(string moduleName)
        {
            if (this.modules.ContainsKey(moduleName))
            {
                return this.modules[moduleName];
            }

            return null;
        }

        // Returns the module of given symbol. May return null
        public Module GetModule(Symbol symbol)
        {
            string moduleName = symbol.GetMemberValue<string>("module", "");
            return this.GetModule(moduleName);
        }

        // Create a new module of given type and returns new module. Should ONLY be called from editor
        internal Module AddModule(string type)
        {
            Module m;
            if (type == "Chk")
            {
                string newName = "Check";
                int i = 1;
                for (; this.modules.ContainsKey(newName + i.ToString()); i++)
                {
                }
                newName = newName + i.ToString();
                m = new Check(this);
                m.Name = newName;
                this.modules[newName] = m;
            }
            else
            {
                string newName = "Module";
                int i = 1;
                for (; this.modules.ContainsKey(newName + i.ToString()); i++)
                {
                }
                newName = newName + i.ToString();
                m = new GenerationModule(this);
                m.Name = newName;
                this.modules[newName] = m;
            }

            return m;
        }

        // Rename a module
        public bool RenameModule(string oldName, string newName)
        {
            if (oldName == newName || newName == "")
            {
                return false;
            }

            if (this.modules.ContainsKey(newName))
            {
                return false;
            }

            this.modules[newName] = this.modules[oldName];
            this.modules.Remove(oldName);
            this.modules[newName].Name = newName;
            for (int i = 0; i < this.Design.Symbols.Count; i++)
            {
                if (this.Design.Symbols[i].GetMemberValue<string>("module", "") == oldName)
                {
                    this.Design.Symbols[i].SetMember("module", newName);
                }
            }

            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                Check c = item.Value as Check;
                if (c != null)
                {
                    c.RenameOutput(oldName, newName);
                }
            }

            return true;
        }

        // Remove a module from the grammar
        internal void RemoveModule(string name)
        {
            this.modules.Remove(name);
        }

        #endregion

        #region Registers

        // Clears all register values
        public void ClearRegisters()
        {
            this.Registers.Clear();
            this.Results.Add("Registers cleared.");
        }

        // Creates a new register and sets its value
        public void SetRegister(string register, object value)
        {
            if (value is PCNKeyword)
            {
                if (ActiveModule == null)
                {
                    value = 0;
                }
                else
                {
                    string keyValue = (value as PCNKeyword).Value;
                    switch (keyValue)
                    {
                        case "mapWidth":
                            value = ActiveModule.Output.Width;
                            break;
                        case "mapHeight":
                            value = ActiveModule.Output.Height;
                            break;
                        case "symbolCount":
                            value = ActiveModule.Output.Symbols.Count;
                            break;
                        default:
                            value = 0;
                            break;
                    }
                }
            }

            if (value is CalculatedValue)
            {
                value = (value as CalculatedValue).GetValue();
            }

            this.Registers[register] = value;
            this.Results.Add("Register " + register + " set to " + PhantomComponentNotation.ValueToString(value) + ".");
        }

        public object GetRegister(string register)
        {
            if (this.Registers.ContainsKey(register))
            {
                return this.Registers[register];
            }

            return null;
        }

        // Sets the value of given register if it is not set
        public void SetIfUnset(string register, object value)
        {
            if (!this.Registers.ContainsKey(register))
            {
                this.SetRegister(register, value);
            }
            else
            {
                this.Results.Add("Register " + register + " already set, value not changed.");
            }
        }

        // Increment the register by a given value. Errors if no register is found.
        public void IncrementRegister(string register, object value)
        {
            if (this.Registers.ContainsKey(register))
            {
                if (value is CalculatedValue)
                {
                    value = (value as CalculatedValue).GetValue();
                }

                this.Registers[register] = PhantomComponentNotation.TransformValue(this.Registers[register], value, PCNOperator.Plus);
                this.Results.Add("Register " + register + " set to " + PhantomComponentNotation.ValueToString(this.Registers[register]) + ".");
            }
            else
            {
                this.Errors.Add("Register " + register + " not found.");
            }
        }

        // Decrements the register by a given value. Errors if no register is found.
        public void DecrementRegister(string register, object value)
        {
            if (this.Registers.ContainsKey(register))
            {
                if (value is CalculatedValue)
                {
                    value = (value as CalculatedValue).GetValue();
                }

                this.Registers[register] = PhantomComponentNotation.TransformValue(this.Registers[register], value, PCNOperator.Minus);
                this.Results.Add("Register " + register + " set to " + this.Registers[register] + ".");
            }
            else
            {
                this.Errors.Add("Register " + register + " not found.");
            }
        }

        // Multiplies the given register by a given value. Errors if no register is found.
        public void MultiplyRegister(string register, object value)
        {
            if (this.Registers.ContainsKey(register))
            {
                if (value is CalculatedValue)
                {
                    value = (value as CalculatedValue).GetValue();
                }
                this.Registers[register] = PhantomComponentNotation.TransformValue(this.Registers[register], value, PCNOperator.Multiply);
                this.Results.Add("Register " + register + " set to " + this.Registers[register] + ".");
            }
            else
            {
                this.Errors.Add("Register " + register + " not found.");
            }
        }

        // Divides the given register by a given value. Errors if no register is found.
        public void DivideRegister(string register, object value)
        {
            if (this.Registers.ContainsKey(register))
            {
                if (value is CalculatedValue)
                {
                    value = (value as CalculatedValue).GetValue();
                }
                this.Registers[register] = PhantomComponentNotation.TransformValue(this.Registers[register],  value, PCNOperator.Divide);
                this.Results.Add("Register " + register + " set to " + this.Registers[register] + ".");
            }
            else
            {
                this.Errors.Add("Register " + register + " not found.");
            }
        }

        // Remove given register
        public void RemoveRegister(string register)
        {
            if (this.Registers.ContainsKey(register))
            {
                this.Registers.Remove(register);
            }
        }

        #endregion

        #region Meta

        public void Randomize()
        {
            this.seeded = false;
            this.seed = "";
            this.Results.Add("Randomized random function.");
        }

        public void SetSeed(string seed)
        {
            if (seed != "" && seed != null)
            {
                this.seeded = true;
                this.seed = seed;
                this.Results.Add("Random seed set to: " + seed);
            }
            else
            {
                this.Randomize();
            }
        }
        
        public string GetSeed()
        {
            if (this.seeded)
            {
                return this.seed;
            }

            return "";
        }

        #endregion

        #region Errors&Results

        // Collect all erros in all modules
        public void CollectErrors()
        {
            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                if (item.Value.Errors.Count > 0)
                {
                    this.Errors.Add("");
                    this.Errors.Add("Errors in module " + item.Value.Name);
                    this.Errors.AddRange(item.Value.Errors);
                }
            }
        }

        // Collect results of all modules 
        public void CollectResults()
        {
            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                if (item.Value.Results.Count > 0)
                {
                    this.Results.Add("");
                    this.Results.Add("Results of module " + item.Value.Name);
                    this.Results.AddRange(item.Value.Results);
                }
            }
        }

        #endregion

        // Remove all activation tokens from all modules. 
        public void RemoveActivationTokens()
        {
            foreach (KeyValuePair<string, Module> item in this.modules)
            {
                item.Value.ActivationToken = false;
            }
        }
    }
}
