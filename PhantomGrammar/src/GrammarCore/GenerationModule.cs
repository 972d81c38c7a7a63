using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Linq;
using Phantom.Graphics;
using Phantom.Core;
using Phantom.Physics;
using Phantom.Utils;
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Editors;
using PhantomGrammar.Utils;
using PhantomGrammar.Converters;
using System.IO;
using System.Reflection;

namespace PhantomGrammar.GrammarCore
{
	/// <summary>
	/// A GenerationModule is a stage or step in procedural content generation, where a grammar is executed on an input.
	/// </summary>
	public class GenerationModule : Module
	{
		public const float DEFAULT_NODE_SIZE = 40f;
		public const float DEFAULT_SPRING_LENGTH = 40f;
		/// <summary>
		/// Default damping value
		/// </summary>
		public const float DEFAULT_SPRING_CONSTANT = 0.9f;

		public MatchType InputMatch; //How input expression(s) are combined. Some types can fail if the input expressions are incompatible.

		public EntityLayer EntityLayer; //A layer to draw the nodes of a graph, string or recipe in ExpressionView.
		public ExpressionView View; //An expression view to draw the graph if Output is a graph or LinearGraph. Not visible for other expressions.
		public Recipe Recipe; //The recipe instance. Allows execution to be reset.
		private Expression input;
		public ExecutionType ExecutionType; //Used if module is a grammar.
		internal Expression ExpressionStub; //To compare in the editor.

		private Dictionary<string, object> initialRegisters; //Registers are used to track the changes in  numbers after grammar execution.

		public Expression Input { // The expression containing the single input, for use in module instructions
			get { return input; }
			set {input = value; }
		}
		public string Message { get; set; } //A custom user message set by the user when writing a grammar.
		public bool ShowMembers = true; //Whether or not to draw the text value of each node in the output graph or string (used for debugging.)
		public int MaxIterations = 100; //Maximum number of times a grammar is executed.
		public string GrammarFile = ""; //A file that contains the grammar to execute.
		public string RecipeFile = ""; //A file that contains the recipe to execute.
		public string FileName = ""; //The file param from OpenFile/SaveFile instruction
		private int selectedRule = -1; //When > -1, restrict which rules to execute in this module to the rule at this index.
		public string ExecutionFilter = ""; //When  not "", restrict the rules you can apply in this module grammar to those containing this in their name.

		/// <summary>
		/// Initializes a new instance of the <see cref="PhantomGrammar.GrammarCore.GenerationModule"/> class for the specified generation system.
		/// </summary>
		public GenerationModule (GenerationSystem system) : base(system)
		{
			Recipe = new Recipe(this);
			Grammar = new Grammar(ExpressionType.Graph,this);
			Input = Grammar.StartExpression.Clone ();
			Output = Input.Clone ();
			EntityLayer = new EntityLayer(new Renderer(1, Renderer.ViewportPolicy.Fit, Renderer.RenderOptions.Canvas), new TiledIntegrator(1, 80f));
			View = new ExpressionView(system.Font, new Rectangle(0, 0, (int)bounds.X, (int)bounds.Y), "view");
			EntityLayer.AddComponent(View);
			ExpressionStub = new Expression(this, ExpressionType.None);
			Message = "Write your notes here.";
		}

		/// <summary>
		/// Changes Grammar to a default expression if no valid inputs are connected.
		/// Used in the visual editor.
		/// </summary>
		public void CreateDefaultGrammar () {
			if (Inputs.Count > 0)
			{
				Grammar = new Grammar (Inputs [0].Grammar.Type, this);
				Grammar.Alphabet = Inputs[0].Grammar.Alphabet.Clone(this);
				Grammar.Alphabet.IsAlphabet = true;
			}
		}

		/// <summary>
		/// Use the expressions from previous stages to populate the Input expression.
		/// Use the combination specified in InputMatch.
		/// </summary>
		public void CreateInput () {
			if (Type == ModuleType.OpenFile) {
				string file = FileName;
				if (Context.FileContext != "") {
					file = StringUtils.ResolveRelativePath(file, Context.FileContext);
				}
				input.OpenFile(file);
				return;
			} else {
				List<Module> realModuleInputs = new List<Module>();

				//Find the most recent input checker module, if one exists
				Module latestRecipeEditorInput = null;
				int latestRecipeEditorInputTimestamp = -1;
				for (int i = 0; i < Inputs.Count; i++) {
					if (Inputs[i] is GenerationModule) { //Is this a module that has been executed?
						realModuleInputs.Add(Inputs[i]);
					} else if (Inputs[i] is Check) { //Is this the recipe editor module?
						if (Inputs[i].TimeStamp > latestRecipeEditorInputTimestamp) { //This is more recent that the others...
							latestRecipeEditorInput = Inputs[i];
							latestRecipeEditorInputTimestamp = Inputs[i].TimeStamp;
						}
					}
				}

				List<Module> actualInputs;

				if (realModuleInputs.Count > 0) { //Prefer to use real modules as inputs.
					actualInputs = realModuleInputs;
				} else { //But if no real modules available, use the check module (which means the user hasn't yet loaded a valid input.)
					actualInputs = new List<Module>();
					if (latestRecipeEditorInput != null)
						actualInputs.Add(latestRecipeEditorInput);
				}

				//Create the input given data from the actual inputs
				if (actualInputs.Count == 0) { //Nothing provides useful input...
					if (Grammar != null) // so use start symbol.
						input = Grammar.StartExpression.Clone ();
				} else if (actualInputs.Count == 1) { //Just one input module. We can just copy the input.
					switch (InputMatch) { //but in some cases there is some specific meaning to the input.
						case MatchType.UseAsRecipe:
						Recipe.Instructions = actualInputs [0].Output.Clone (this); //This is a special case for match the input provides the recipe
							break;
						default:
							input = actualInputs [0].Output.Clone (this);
							break;
						}
				} else if (Inputs.Count > 1) { //If we're here, we have 2+ inputs...

					switch (InputMatch) {
					case MatchType.UseAsRecipe:
						input = actualInputs [0].Output.Clone (this); //use the first one as the input
						 //use the 2nd one as the input and the first as the recipe
						Recipe.Instructions = actualInputs [1].Output.Clone (this);
						//But how to deal a 3rd... n input? Add them to the instructions?
						for (int n = 2; n < actualInputs.Count; n++) {
							Recipe.Instructions.Append (actualInputs [n].Output);
						}
						break;
					case MatchType.Append:
						input = actualInputs [0].Output.Clone (this);
						for (int n = 1; n < actualInputs.Count; n++) {
							input.Append (actualInputs [n].Output);
						}
						break;
					case MatchType.Combine:
						input = actualInputs [0].Output.Clone (this);
						for (int n = 1; n < actualInputs.Count; n++) {
							input.Combine (actualInputs [n].Output);
						}
						break;
					case MatchType.CopyNewMembers:
						input = actualInputs [0].Output.Clone (this);
						for (int n = 1; n < actualInputs.Count; n++) {
							input.CopyNewMembers (actualInputs [n].Output);
						}
						break;
					case MatchType.FoldGraphOverGraph:
						input = actualInputs [0].Output.Clone (this);
						if (actualInputs [1].Output.FoldInto (input) == false) {
							State = ModuleState.Failed;
						}
						break;
					case MatchType.StackTiles:
						input = actualInputs [0].Output.Clone (this);
						for (int n = 1; n < actualInputs.Count; n++) {
							input.Stack (actualInputs [n].Output);
						}
						break;
					default:
						input = actualInputs [0].Output.Clone (this);
						break;
					}
				}
			}
			input.ClearReplaceIDs();

			//Store input for redo
			if (Type == ModuleType.Input && Context.TrackHistory && ExecutionHistory.Count > 0) {
				ExecutionHistory[ExecutionHistory.Count - 1].Input = input;
			}
		}

		/// <summary>
		/// Executes the module with a lot of error checks.
		/// </summary>
		public override void Execute() {
			State = ModuleState.Executing;
			Context.TimeStamp++;
			TimeStamp = Context.TimeStamp;

			// Store registers before we modify any of its values
			StoreInitialRegisters();

			//We should think about how to handle different iterations of modules executing...
			if (Context.TrackHistory) {
				ExecutionHistory.Add(new ExecutionHistoryItem(Context.TimeStamp));
			}
			CreateInput();
			if (State == ModuleState.Failed) { //The inputs could not be combined: keep the failure and pass no token
				ActivationToken = false;
				return;
			}
			//Do this again in case these settings changed in the editor...
			if (GrammarFile != "") {
				Grammar = new Grammar(ExpressionType.None, this);
				Grammar.Open(GrammarFile);
			}
			if (RecipeFile != "") {
				Recipe.Instructions.OpenFile(RecipeFile);
			}

			switch (Type) {

			case ModuleType.Grammar:
				output = input.Clone ();
				switch (ExecutionType) {
				case ExecutionType.Normal:
					Grammar.Execute (this.output, MaxIterations, null);
					break;
				case ExecutionType.LSystem:
					Grammar.ExecuteLSystem (this.output, MaxIterations, null);
					break;
				case ExecutionType.Cellular:
					Grammar.ExecuteCellular (this.output, MaxIterations, null);
					break;
				}
				State = ModuleState.Done;
				break;

			case ModuleType.Recipe:
				output = input.Clone ();
				Recipe.Execute ();
				State = ModuleState.Done;
				break;

			case ModuleType.None:
				output = input.Clone ();
				State = ModuleState.Done;
				break;

			case ModuleType.OpenFile:
				output = input.Clone ();
				State = ModuleState.Done;
				break;

			case ModuleType.SaveFile:
				string file = FileName;
				if (Context.FileContext != "") {
					file = StringUtils.ResolveRelativePath (file, Context.FileContext);
				}
				output = input.Clone ();
				output.SaveFile (file);
				State = ModuleState.Done;
				break;

			case ModuleType.Input:
				if (IsRevisited()) {
					if (ReapplyLatestUserInput()) { // automatically executes module if user input has been reapplied
						State = ModuleState.Done;
					}
				} else { // otherwise start editing mode
					output = input.Clone ();
					State = ModuleState.Editing;
				}
				break;

			case ModuleType.RestrictedInput:
				State = ModuleState.Done;
				output = input.Clone ();
				State = ModuleState.Editing;
				break;

			default:
				break;
			}

			if (State == ModuleState.Done && ActivationToken) { // pass token if module has completed its execution
				Context.PassToken (this);
				StoreLatestOutput ();
				StoreLatestInput ();
			}
			ActivationToken = false;
		}

		/// <summary>
		/// Creates a backup copy of the registers in the registers dictionary
		/// </summary>
		public void StoreInitialRegisters () {
			if (initialRegisters == null) {
				initialRegisters = new Dictionary<string, object>();
			}

			initialRegisters.Clear();

			foreach (KeyValuePair<string, object> val in Context.Registers) {
				initialRegisters[val.Key] = val.Value;
			}
		}

		/// <summary>
		/// Restores the registers in the registers dictionary to their initial values
		/// </summary>
		public void RestoreInitialRegisters () {
			if (initialRegisters != null) {
				foreach (KeyValuePair<string, object> val in initialRegisters) {
					Context.Registers[val.Key] = val.Value;
				}
			}
		}

		/// <summary>
		/// Outputs the timestamp and data from the output tile grid. To maintain a history of all inputs and outputs of this module
		/// </summary>
		public void StoreLatestOutput() {
			if (Context.TrackHistory && ExecutionHistory.Count > 0) {
				ExecutionHistory[ExecutionHistory.Count - 1].Output = output;
			}
		}

		public void StoreLatestInput () {
			PreviousInput = input.Clone();
		}

		/// <summary>
		/// Builds InputHistoryItem out of changes made to the input tile map after execution of current module
		/// </summary>
		public void TrackChanges () {
			if (Type == ModuleType.Input && input.Type == ExpressionType.TileMap && Context.TrackHistory) {
				InputHistoryItem historyItem = new InputHistoryItem(Context.TimeStamp);
				historyItem.Name = "";

				// find the changes
				for (int i = 0; i < (input.Width * input.Height); i++) {
					if (!input.Symbols[i].ToString().Equals(output.Symbols[i].ToString())) {
						Rule r = new Rule(grammar, i + ":" + input.Symbols[i].ToString() + " > " + i + ":" + output.Symbols[i].ToString());
						r.Name = "Change_" + i;

						historyItem.Name += r.Name + " "; 

						historyItem.Changes.Add(r);
					}
				}

				// trims extra whitespace
				historyItem.Name = historyItem.Name.TrimEnd();

				// ignore this change if there are none in the map 
				if (historyItem.Changes.Count() > 0) {
					if (InputHistory.Count() == 0) 
						InputHistory.Add(historyItem);
					else {
						InputHistoryItem lastItem = InputHistory[InputHistory.Count() - 1];

						List<Rule> lastChanges = lastItem.Changes;

						if (historyItem.Changes.Count() != lastChanges.Count()) {
							InputHistory.Add(historyItem);
						} else {
							for (int j = 0; j < lastChanges.Count(); j++) {
								if (historyItem.Changes[j].Name != lastChanges[j].Name) {
									InputHistory.Add(historyItem);
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Attempts to merge changes in input history in the pattern [c1, c2, c1, c2] -> [c2], [c1, c2] -> [], and [c1, c2, c1] -> [c1]
		/// Done for grammar simplification.
		/// </summary>
		public void MergeInputHistory () {
			while (InputHistory.Count > 1) {
				Merge(InputHistory[0], InputHistory[1]);

				InputHistory.RemoveAt(1);
			}

			if (InputHistory[0].Changes.Count() == 0) {
				InputHistory.RemoveAt(0);
			}
		}

		private void Merge (InputHistoryItem item1, InputHistoryItem item2) {
			bool foundMatch = false;

			if (item1.Changes.Count() == 0) {
				foreach (Rule next in item2.Changes) {
					item1.Changes.Add(next);
				}
				return;
			}

			foreach (Rule next in item2.Changes) {
				foundMatch = false;
				foreach (Rule curr in item1.Changes) {
					if (curr.Right.ElementAt(0).Expression.Symbols[0].ReplaceID == next.Left.Symbols[0].ReplaceID) {
						if (curr.Left.Symbols[0].Label.Equals(next.Right.ElementAt(0).Expression.Symbols[0].Label)) {
							// [0:A, 0:B] -> [0:A] ; a = [0:B]
							item1.Changes.Remove(curr);
						} else {
							// e.g. [0:A, 0:B] -> [0:A, 0:C] ; a = [0:C] -> [0:C]
							curr.Right.RemoveAt(0);
							curr.Right.Insert(0, next.Right.ElementAt(0));
						}

						foundMatch = true;
						break;
					}
				}

				// if no matches were found then just add it to the end of the list
				// e.g. [0:A, 0:B] -> [0:C] ^ [0:B > 1:A] = [0:A, 00:B] -> [0:C, 1:A]
				if (!foundMatch) { 
					item1.Changes.Add(next);
				}
			}

			return;
		}

		/// <summary>
		/// Used in the case of grammar execution to determine if input data needs to be reapplied.
		/// </summary>
		public bool IsRevisited () {
			if (this.executeModuleFlag) //If module is being re-executed after an upstream change, it's not really revisiting...
				return false;

			int historyCount = InputHistory.Count();
			foreach (InputHistoryItem item in InputHistory) {
				if (item.Changes[0].ToString().StartsWith("Reset")) {
					historyCount--;
				}
			}

			return Context.TrackHistory && ExecutionHistory.Count() > 0 && !(historyCount < ExecutionHistory.Count());
		}

		/// <summary>
		/// When re-executing a module, this can be used to run the latest rule logged from the previous execution.
		/// </summary>
		public bool ReapplyLatestUserInput () {
			if (InputHistory.Count() > 0) {
				int finalNonEmptyInputHistoryIndex = InputHistory.Count() - 1;
				while (InputHistory[finalNonEmptyInputHistoryIndex].Changes.Count() == 0 || !InputHistory[finalNonEmptyInputHistoryIndex].Changes[0].Name.Contains("Change")) {
					finalNonEmptyInputHistoryIndex--;
				}
				
				return ReapplyUserInput(finalNonEmptyInputHistoryIndex);
			}

			return false;
		}

		public bool ReapplyUserInput(int idx) {
			return ReapplyUserInput(idx, false);
		}

		/// <summary>
		/// Used when reexecuting a module to check if any rules from previous input data need to be applied to new data.
		/// </summary>
		public bool ReapplyUserInput(int idx, bool ignoreLHS) {
			output = input.Clone();

			if (InputHistory.Count() > idx && idx >= 0) {
				Dictionary<int, int> indexTranslation = new Dictionary<int, int>();
				List<int> usedIndices = new List<int>();

				foreach (Rule rule in InputHistory[idx].Changes) {
					Rule tempRule;

					if (ignoreLHS) {
						tempRule = new Rule(grammar, rule.Left.Symbols[0].ReplaceID + ":* > " + rule.Right[0].Expression.Symbols[0].ToString());
						tempRule.Name = "WildcardRule_" + rule.Left.Symbols[0].ReplaceID;
					} else {
						tempRule = rule.Clone();
					}

					if (!ApplyRule(tempRule)) {
						int indexOfSymbol = tempRule.Left.Symbols[0].GetMemberValue<int>("index", -1);
						if (indexOfSymbol != -1) {
							RankedReapplication(tempRule, idx, indexOfSymbol, indexTranslation, usedIndices);
						}
					}
				}

				return !ignoreLHS;
			}

			return false;
		}

		/// <summary>
		/// Attempts to apply a rule (usually from grammar input history) on the current grammar input
		/// </summary>
		private bool ApplyRule(Rule r) {
			List<Transformation> transformations = r.GetClosestTransformations(input);

			if (transformations.Count > 0) {
				foreach (Transformation transform in transformations) {
					if (transform.Rule.Left.Symbols[0].Members.Count == 0 || 
						transform.Rule.Left.Symbols[0].GetMemberValue<int>("index", -1) == 
						transform.ReplaceWith.Expression.Symbols[0].GetMemberValue<int>("index", -1)) {
						output.Transform(transform);
						output.ClearReplaceIDs();
						return true;
					}
				}
			}

			return false;
		}

		private bool DiscreteReapplication(Rule tempRule, int idx, int indexOfSymbol, Dictionary<int, int> indexTranslation, List<int> usedIndices) {
			bool successfullyApplied = false;

			if (!indexTranslation.ContainsKey(indexOfSymbol)) {
				successfullyApplied = ApplyRuleToTranslatedSymbol(tempRule, indexOfSymbol, indexOfSymbol);
			}

			// try to reapply rule to any symbol marked with the index
			if (!successfullyApplied && !indexTranslation.ContainsKey(indexOfSymbol)) {
				successfullyApplied = ApplyRuleToAnyIndexedSymbol(tempRule, indexOfSymbol);
			}

			// if we couldn't reapply the rule then attempt to reapply it at a new location
			if (!successfullyApplied) {
				int newIndexOfSymbol;
				if (!indexTranslation.TryGetValue(indexOfSymbol, out newIndexOfSymbol)) {
					newIndexOfSymbol = FindFirstNewIndex(tempRule.Left.Symbols[0].Label, usedIndices);
				}
				if (newIndexOfSymbol >= 0) { 
					successfullyApplied = ApplyRuleToTranslatedSymbol(tempRule, indexOfSymbol, newIndexOfSymbol);

					if (successfullyApplied && !indexTranslation.ContainsKey(indexOfSymbol)) {
						indexTranslation.Add(indexOfSymbol, newIndexOfSymbol);
						usedIndices.Add(newIndexOfSymbol);
					}
				} else {
					return ReapplyUserInput(idx, true);
				}
			}

			return successfullyApplied;
		}

		/// <summary>
		/// Attempts to apply a rule to a symbol that has been translated forward or backward in the index
		/// </summary>
		private bool ApplyRuleToTranslatedSymbol(Rule rule, int indexOfSymbol, int newIndexOfSymbol) {
			if (PreviousInput == null) {
				return false;
			}
			int firstOldSymbolIndex = GetFirstSymbolIndex(PreviousInput, rule.Left.Symbols[0].Label, indexOfSymbol);
			int firstNewSymbolIndex = GetFirstSymbolIndex(input, rule.Left.Symbols[0].Label, newIndexOfSymbol);
			/* 
			 * The reason we're constructing fancy rules by using a beginning index
			 * generated by the difference of the first index in the old and new
			 * symbols is because some grammar rules are generative and some are 
			 * destructive in nature. When getting the translation value it's
			 * important that the translation value corresponds to a row in the grammar
			 * that hasn't changed. For this reason it is important to choose the
			 * translation of the first index (which corresponds to the first row).
			 * This is important especially in the case of S -> S'...S' where many
			 * S' symbols are added in the beginning.
			 */

			if (firstOldSymbolIndex == -1 || firstNewSymbolIndex == -1) {
				return false;
			}

			int translation = firstNewSymbolIndex - firstOldSymbolIndex;
			int newIndex = rule.Right[0].Expression.Symbols[0].ReplaceID + translation;

			string lhs = newIndex + ":" + rule.Left.Symbols[0].Label + "(index=" + newIndexOfSymbol + ")";
			string rhs = newIndex + ":" + rule.Right[0].Expression.Symbols[0].Label + "(index=" + newIndexOfSymbol + ")";
			Rule tempRule = new Rule(grammar, lhs + " > " + rhs);

			return ApplyRule(tempRule);
		}

		/// <summary>
		/// Attempts to apply a rule to a symbol that has been moved to another index. Indexes are table locations such as AA (1), AK (24).
		/// </summary>
		private bool ApplyRuleToAnyIndexedSymbol(Rule rule, int indexOfSymbol) {
			int newSymbolIndex = GetFirstSymbolIndex(input, indexOfSymbol);
			if (newSymbolIndex >= 0) {
				int firstOldSymbolIndex = GetFirstSymbolIndex(PreviousInput, rule.Left.Symbols[0].Label, indexOfSymbol);
				int firstNewSymbolIndex = newSymbolIndex;
				/* 
				 * The reason we're constructing fancy rules by using a beginning index
				 * generated by the difference of the first index in the old and new
				 * symbols is because some grammar rules are generative and some are 
				 * destructive in nature. When getting the translation value it's
				 * important that the translation value corresponds to a row in the grammar
				 * that hasn't changed. For this reason it is important to choose the
				 * translation of the first index (which corresponds to the first row).
				 * This is important especially in the case of S -> S'...S' where many
				 * S' symbols are added in the beginning.
				 */

				Symbol y = input.Symbols[newSymbolIndex];
				int translation = firstNewSymbolIndex - firstOldSymbolIndex;
				int newIndex = rule.Right[0].Expression.Symbols[0].ReplaceID + translation;
				Rule tempRule = new Rule(grammar, newIndex + ":" + y.ToString() + " > " + newIndex + ":" + rule.Right[0].Expression.Symbols[0].Label + "(index=" + indexOfSymbol + ")");
				tempRule.Name = "IndexRule_" + newIndex;

				if (ApplyRule(tempRule)) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Performs discrete reapplication first, and hueristic reapplication second
		/// </summary>
		public bool RankedReapplication(Rule tempRule, int idx, int indexOfSymbol, Dictionary<int, int> indexTranslation, List<int> usedIndices) {
			List<Transformation> transformations = new List<Transformation>();

			if (!indexTranslation.ContainsKey(indexOfSymbol)) {
				List<Transformation> ts = GetTransformationsToAnyIndexedSymbol(tempRule, indexOfSymbol);
				foreach (Transformation transform in ts) {
					transformations.Add(transform);
				}
			}

			List<int> newIndices = FindEveryNewIndex(tempRule.Left.Symbols[0].Label, usedIndices);
			foreach (int newIndex in newIndices) {
				List<Transformation> ts = GetTransformationsToAnyIndexedSymbol(tempRule, newIndex);
				foreach (Transformation transform in ts) {
					transformations.Add(transform);
				}
			}

			bool result = false;

			if (transformations.Count > 0) {
				result = output.Transform(GetBestTransformation(transformations, tempRule, Context.Weights));
				output.ClearReplaceIDs();
			}

			return result;
		}

		private Transformation GetBestTransformation(List<Transformation> possibleTransformations, Rule rule, List<System.Tuple<string, float>> weights) {
			Transformation bestTransformation = possibleTransformations[0];
			float bestTransformValue = computeValue(rule, bestTransformation, weights);


			for (int i = 1; i < possibleTransformations.Count; i++) {
				float value = computeValue(rule, possibleTransformations[i], weights);

				if (value > bestTransformValue) {
					bestTransformation = possibleTransformations[i];
					bestTransformValue = value;
				}
			}

			return bestTransformation;
		}

		private float computeValue(Rule rule, Transformation transform, List<System.Tuple<string, float>> weights) {
			float value = 1;

			foreach (System.Tuple<string, float> weight in weights) {
				switch (weight.Item1.ToLower()) {
				case "same index": // Factor 1 of 3
					int originalIndex = rule.Left.Symbols[0].GetMemberValue<int>("index", -1);
					int transformIndex = transform.Rule.Left.Symbols[0].GetMemberValue<int>("index", -1);

					if (originalIndex != transformIndex) continue;
					value *= weight.Item2;

					break;
				case "same column": // Factor 2 of 3
					int originalCol = rule.Left.Symbols[0].ReplaceID % input.Width;
					int transformCol = transform.Rule.Left.Symbols[0].ReplaceID % input.Width;

					if (originalCol != transformCol) continue;
					value *= weight.Item2;

					break;
				case "same row": // Factor 3 of 3
					int originalRow = rule.Left.Symbols[0].ReplaceID / input.Width;
					int transformRow = transform.Rule.Left.Symbols[0].ReplaceID / input.Width;

					if (originalRow != transformRow) continue;
					value *= weight.Item2;

					break;
				case "proximity": // prefers relative location
					int previousDistance = computeRelativeDistance(PreviousInput, rule);
					int currentDistance = computeRelativeDistance(input, transform.Rule);

					if (previousDistance >= 0 && currentDistance >= 0) {
						int distance = Math.Abs(currentDistance - previousDistance);

						if (distance > 0) { 
							value *= 1 / (weight.Item2 * distance);
						}
					}

					break;
				default:
					continue;
				}
			}

			return value;
		}

		private int computeRelativeDistance(Expression input, Rule rule) {
			Symbol.Member mem = rule.Left.Symbols[0].Members.Find(member => member.ID.Equals("index"));
			if (mem != null) {
				int originalIndex = GetFirstSymbolIndex(input, rule.Left.Symbols[0].Label, (int)mem.Value);
				return rule.Left.Symbols[0].ReplaceID - originalIndex;
			}

			return -1;
		}

		/// <summary>
		/// Returns a list of transformations to a symbol that exists in the entire grid, that has been in a rule as an indexed symbol
		/// </summary>
		/// <param name="indexOfSymbol">Represents the index of the symbol we're interested in finding (e.g. A = 0, D = 3, E = 4)</param>
		private List<Transformation> GetTransformationsToAnyIndexedSymbol(Rule rule, int indexOfSymbol) {
			List<int> symbolLocations = GetAllSymbolLocations(input, indexOfSymbol);
			List<Transformation> transformations = new List<Transformation>();

			foreach (int loc in symbolLocations) {
				Symbol y = input.Symbols[loc];
				Rule tempRule = new Rule(grammar, loc + ":" + y.ToString() + " > " + loc + ":" + rule.Right[0].Expression.Symbols[0].Label + "(index=" + indexOfSymbol + ")");
				tempRule.Name = "AnyIndexRule_" + loc;
				foreach (Transformation transform in tempRule.GetClosestTransformations(input)) {
					transformations.Add(transform);
				}
			}

			return transformations;
		}

		/// <summary>
		/// Find the first index not existing in the old input
		/// </summary>
		/// <param name="usedIndices">Ignore all indices returned by previous runs of this method</param>
		private int FindFirstNewIndex(string label, List<int> usedIndices) {
			List<int> currentIndices = GetAllIndicesFromExpression(Input, label);
			List<int> previousIndices = GetAllIndicesFromExpression(PreviousInput, label);

			foreach (int currentIndex in currentIndices) {
				if (!previousIndices.Contains(currentIndex) && !usedIndices.Contains(currentIndex)) {
					return currentIndex;
				}
			}

			return -1;
		}

		private List<int> FindEveryNewIndex(string label, List<int> usedIndices) {
			List<int> result = new List<int>();

			List<int> currentIndices = GetAllIndicesFromExpression(Input, label);
			List<int> previousIndices = GetAllIndicesFromExpression(PreviousInput, label);

			foreach (int currentIndex in currentIndices) {
				if (!previousIndices.Contains(currentIndex) && !usedIndices.Contains(currentIndex)) {
					result.Add(currentIndex);
				}
			}

			return result;
		}

		private List<int> GetAllIndicesFromExpression(Expression expression, string label) {
			List<int> result = new List<int>();

			foreach (Symbol symbol in expression.Symbols) {
				if (symbol.Label.Equals(label)) {
					Symbol.Member symbolIndex = symbol.Members.Find(member => member.ID.Equals("index"));
					if (symbolIndex != null && !result.Contains((int) symbolIndex.Value)) {
						result.Add((int) symbolIndex.Value);
					}
				}
			}

			return result;
		}

		private int GetFirstSymbolIndex(Expression grid, string label, int type) {
			foreach (Symbol y in grid.Symbols) {
				if (y.Label.Equals(label) && y.Members.Count() > 0) {
					Symbol.Member symbolType = y.Members.FirstOrDefault(mem => mem.ID.Equals("index"));
					if (symbolType != null && (int)symbolType.Value == type) { 
						return y.Index;
					}
				}
			}
			return -1;
		}

		private int GetFirstSymbolIndex (Expression grid, int type) {
			foreach (Symbol y in grid.Symbols) {
				if (y.Members.Count() > 0) {
					Symbol.Member symbolType = y.Members.FirstOrDefault(mem => mem.ID.Equals("index"));
					if (symbolType != null && (int)symbolType.Value == type) { 
						return y.Index;
					}
				}
			}
			return -1;
		}

		private List<int> GetAllSymbolLocations(Expression grid, int type) {
			List<int> result = new List<int>();

			foreach(Symbol y in grid.Symbols) {
				if (y.Members.Count() > 0) {
					Symbol.Member symbolType = y.Members.FirstOrDefault(mem => mem.ID.Equals("index"));
					if (symbolType != null && (int)symbolType.Value == type) {
						result.Add(y.Index);
					}
				}
			}	

			return result;
		}

		/// <summary>
		/// Executes the module asychronously and in sequence with the other modules. Generations modules are anyway by default.
		/// </summary>
		/// <param name="callback">Callback to execute after module is done executing.</param>
		public override void ExecuteAsynchronous(Action callback) {
			Asynchrony.Instance.Create(() => this.Execute(), callback).Start();
		}

		/// <summary>
		/// Gets the progress of the module if grammar or recipe.
		/// </summary>
		/// <returns>The progress.</returns>
		public override int GetProgress() {
			switch (Type) {
			case ModuleType.Grammar:
				return Grammar.GetProgress();
			case ModuleType.Recipe:
				return Recipe.GetProgress();
			default:
				return 0;
			}
		}

		/// <summary>
		/// Execute a layout on the expression for the view.
		/// </summary>
		public void DoLayout(int iterations, float elapsed) {
			View.Expression = Output;
			if (Output.Type == ExpressionType.Graph) {
				View.DoLayout(iterations, elapsed);
			}
			View.CenterExpression();
			View.HandleMessage (1004, null);
		}

		public void AlignLongestAxis(float a) {
			if (Output.Type == ExpressionType.Graph) {
				View.Expression = Output;
				View.AlignLongestAxis(a);
				View.HandleMessage (1004, null);
			}
		}

		public void Untangle(bool generateError) {
			if (Output.Type == ExpressionType.Graph) {
				View.Expression = Output;
				View.Untangle(generateError);
				View.HandleMessage (1004, null);
			}
		}

		/// <summary>
		/// Update bounds when window is resized.
		/// </summary>
		public void SetBounds(int width, int height) {
			bounds.X = width;
			bounds.Y = height;
			grammar.Bounds = bounds;
			View.SetBounds(new Rectangle(0, 0, width, height));
		}

		public override string ToString() {
			//make sure context filename is not null or empty
			if (Context.Filename == null || Context.Filename == "") {
				// and if it is use the location of the assembly instead
				Context.Filename = Assembly.GetExecutingAssembly().Location;
			}

			string context = Path.GetDirectoryName(Context.Filename) + "\\";
			string result = "module:\nname: " + PhantomComponentNotation.ValueToString (Name) +"\n";
			result += "position: " + PhantomComponentNotation.ValueToString (Position) + "\n";
			result += "type: " + Type.ToString () + "\n";

			if (FileName != "") {
				result += "fileName: " + PhantomComponentNotation.ValueToString (FileName) + "\n";
			}

			result += "match: " + InputMatch.ToString () + "\n";

			if (Inputs.Count > 0) {
				result += "inputs:";
				for (int i = 0; i < Inputs.Count; i++) {
					result += " " + PhantomComponentNotation.ValueToString (Inputs [i].Name);
				}
				result += "\n";
			}

			if (MaxIterations != 100) {
				result += "maxIterations: " + PhantomComponentNotation.ValueToString (MaxIterations) + "\n";
			}

			if (ExecutionFilter != "") {
				result += "filter: " + PhantomComponentNotation.ValueToString (ExecutionFilter) + "\n";
			}

			if (Grammar.FileName != "") {
				result += "grammar: " + PhantomComponentNotation.ValueToString (StringUtils.GetRelativePath(Path.GetFullPath(Grammar.FileName), context)) + "\n";
			}
			if (ExecutionType != ExecutionType.Normal) {
				result += "executionType: " + ExecutionType.ToString () + "\n";
			}
			if (Recipe.Instructions.FileName != "") {
				result += "recipe: " + PhantomComponentNotation.ValueToString (StringUtils.GetRelativePath(Path.GetFullPath(Recipe.Instructions.FileName), context)) + "\n";
			}
			if (ShowMembers) {
				result += "showMembers: true\n";
			}
			if (AlwaysStartWithToken) {
				result += "alwaysStartWithToken: true\n";
			}
			return result;
		}

		public void ParseStrings(List<string> data, ref int index, float version) {
			ShowMembers = false;
			AlwaysStartWithToken = false;
			MaxIterations = 100;
			GrammarFile = "";
			RecipeFile = "";
			FileName = "";
			State = ModuleState.Waiting;
			string context = Path.GetDirectoryName(Context.Filename) + "\\";
			Inputs = new List<Module>();
			inputString = "";
			if (version < 0.5f) {
				while (index < data.Count) {
					if (data [index] == "") { //assume the component has ended
						return; 
					}
					if (data [index].StartsWith ("name: ")) {
						Name = data [index].Substring (6);
					}
					if (data [index].StartsWith ("position: ")) {
						Position = (Vector2)PhantomComponentNotation.StringToValue (data [index].Substring (10));
					} 
					if (data [index].StartsWith ("type: ")) {
						Type = (ModuleType)Enum.Parse (typeof(ModuleType), data [index].Substring (6), true);
					} 
					if (data [index].StartsWith ("fileName: ")) {
						FileName = data [index].Substring (10);
					} 
					if (data [index].StartsWith ("state: ")) {
						State = (ModuleState)Enum.Parse (typeof(ModuleState), data [index].Substring (7), true);
					} 
					if (data [index].StartsWith ("match: ")) {
						InputMatch = (MatchType)Enum.Parse (typeof(MatchType), data [index].Substring (7), true);
					} 
					if (data [index].StartsWith ("inputs: ")) {
						inputString = data [index].Substring (8);
					} 
					if (data [index].StartsWith ("maxIterations: ")) {
						MaxIterations = (int)PhantomComponentNotation.StringToValue (data [index].Substring (15));
					}
					if (data [index].StartsWith ("filter: ")) {
						ExecutionFilter = data [index].Substring (8);
					}
					if (data [index].StartsWith ("grammar: ")) {
						GrammarFile = StringUtils.ResolveRelativePath (data [index].Substring (9), context);
						Grammar.Open (GrammarFile);
					}
					if (data [index].StartsWith ("executionType: ")) {
						ExecutionType = (ExecutionType)Enum.Parse (typeof(ExecutionType), data [index].Substring (15), true);
					}
					if (data [index].StartsWith ("recipe: ")) {
						RecipeFile = StringUtils.ResolveRelativePath (data [index].Substring (8), context);
						Recipe.Instructions.OpenFile (RecipeFile);
					}
					if (data [index].StartsWith ("showMembers: true")) {
						ShowMembers = true;
					}
					if (data [index].StartsWith ("alwaysStartWithToken: true")) {
						AlwaysStartWithToken = true;
					}
					if (data [index].StartsWith ("output: ")) {
						Output = new Expression (this, data [index].Substring (8));
					}
					index++;
				}
				return;
			} else {
				while (index < data.Count) {
					if (data [index] == "") { //assume the component has ended
						return; 
					}
					if (data [index].StartsWith ("name: ")) {
						Name = (string)PhantomComponentNotation.StringToValue (data [index].Substring (6));
					}
					if (data [index].StartsWith ("position: ")) {
						Position = (Vector2)PhantomComponentNotation.StringToValue (data [index].Substring (10));
					} 
					if (data [index].StartsWith ("type: ")) {
						Type = (ModuleType)Enum.Parse (typeof(ModuleType), data [index].Substring (6), true);
					} 
					if (data [index].StartsWith ("fileName: ")) {
						FileName = (string)PhantomComponentNotation.StringToValue (data [index].Substring (10));
					} 
					if (data [index].StartsWith ("state: ")) {
						State = (ModuleState)Enum.Parse (typeof(ModuleState), data [index].Substring (7), true);
					} 
					if (data [index].StartsWith ("match: ")) {
						InputMatch = (MatchType)Enum.Parse (typeof(MatchType), data [index].Substring (7), true);
					} 
					if (data [index].StartsWith ("inputs: ")) {
						inputString = data [index].Substring (8);
					} 
					if (data [index].StartsWith ("maxIterations: ")) {
						MaxIterations = (int)PhantomComponentNotation.StringToValue (data [index].Substring (15));
					}
					if (data [index].StartsWith ("filter: ")) {
						ExecutionFilter = (string)PhantomComponentNotation.StringToValue (data [index].Substring (8));
					}
					if (data [index].StartsWith ("grammar: ")) {
						GrammarFile = StringUtils.ResolveRelativePath ((string)PhantomComponentNotation.StringToValue (data [index].Substring (9)), context);
						Grammar.Open (GrammarFile);
					}
					if (data [index].StartsWith ("executionType: ")) {
						ExecutionType = (ExecutionType)Enum.Parse (typeof(ExecutionType), data [index].Substring (15), true);
					}
					if (data [index].StartsWith ("recipe: ")) {
						RecipeFile = StringUtils.ResolveRelativePath ((string)PhantomComponentNotation.StringToValue (data [index].Substring (8)), context);
						Recipe.Instructions.OpenFile (RecipeFile);
					}
					if (data [index].StartsWith ("showMembers: true")) {
						ShowMembers = true;
					}
					if (data [index].StartsWith ("alwaysStartWithToken: true")) {
						AlwaysStartWithToken = true;
					}
					if (data [index].StartsWith ("output: ")) {
						Output = new Expression (this, data [index].Substring (8));
					}
					index++;
				}
			}
		}

		private void StartExecutingRule() {
			State = ModuleState.Executing;

			List<Rule> rules = new List<Rule>();
			rules.Add(Grammar.Rules[selectedRule]);
			switch (ExecutionType) {
			case ExecutionType.Normal:
				Grammar.Execute(Output, MaxIterations, rules);
				break;
			case ExecutionType.LSystem:
				Grammar.ExecuteLSystem(Output, MaxIterations, rules);
				break;
			case ExecutionType.Cellular:
				Grammar.ExecuteCellular(Output, MaxIterations, rules);
				break;
			}

			State = ModuleState.Done;
		}

		/// <summary>
		/// Execute a selected rule in the grammar on the output expression. Uselfull for debugging.
		/// </summary>
		/// <param name="selectedRule">Selected rule.</param>
		/// <param name="callback">Callback.</param>
		public void ExecuteRule(int selectedRule, Action callback) {
			this.selectedRule = selectedRule;
			Asynchrony.Instance.Create(() => this.StartExecutingRule(), callback).Start();
		}

		private void StartExecutingGrammar() {
			State = ModuleState.Executing;
			switch (ExecutionType) {
			case ExecutionType.Normal:
				Grammar.Execute(Output, MaxIterations, null);
				break;
			case ExecutionType.LSystem:
				Grammar.ExecuteLSystem(Output, MaxIterations, null);
				break;
			case ExecutionType.Cellular:
				Grammar.ExecuteCellular(Output, MaxIterations, null);
				break;
			}
			State = ModuleState.Done;
		}

		/// <summary>
		/// Executes the grammar in a module on its output expression.
		/// </summary>
		/// <param name="callback">Callback to execute after module is done executing.</param>
		public void ExecuteGrammar(Action callback)	{
			selectedRule = -1;
			Asynchrony.Instance.Create(() => this.StartExecutingGrammar(), callback).Start();
		}

		private void StartExecutingRecipe()
		{
			State = ModuleState.Executing;
			Recipe.Execute();
			State = ModuleState.Done;
		}

		/// <summary>
		/// Asynchronusly executes the recipe in a module on its output expression..
		/// </summary>
		/// <param name="callback">Callback to execute after module is done executing.</param>
		public void ExecuteRecipe(Action callback) {
			selectedRule = -1;
			RestoreInitialRegisters(); // Recipes should not be affected by changed values
			Asynchrony.Instance.Create(() => this.StartExecutingRecipe(), callback).Start();
		}

		private void StartCompletingRecipe()
		{
			State = ModuleState.Executing;
			Recipe.Complete(true);
			State = ModuleState.Done;
		}

		/// <summary>
		/// Asynchronusly executes the entire recipe in a module on its output expression..
		/// </summary>
		/// <param name="callback">Callback to execute after module is done executing.</param>
		public void CompleteRecipe(Action callback) {
			selectedRule = -1;
			Asynchrony.Instance.Create(() => this.StartCompletingRecipe(), callback).Start();
		}

		/// <summary>
		/// Allows you to use other built-in C# functions or create your own functions. See Instruction structure.
		/// </summary>
		/// <param name="instruction">Instruction.</param>
		public bool ApplyInstruction(Instruction instruction)
		{
			string file = "";
			bool b = false;
			int it;
			float f;
			List<Rule> rules;

			switch (instruction.Name) {
				case "OpenGrammar":
					if (instruction.Parameters.Count == 1 && Instruction.ParamToString (instruction.Parameters [0], ref file)) {
						grammar = new Grammar (ExpressionType.None, this);
						grammar.Open (StringUtils.ResolveRelativePath (file, Context.FileContext));
					} else {
						Errors.Add ("Syntax Error: OpenGrammar expects 1 parameter: OpenGrammar(string filename).");
					}
					return true;
				case "Clear":
				if (instruction.Parameters.Count == 0) {
					Output = grammar.StartExpression.Clone ();
				} else {
					Context.Errors.Add ("Syntax Error: Clear expects no parameters: Clear().");
				}
				return true;
				case "ResetGrammar":
				if (instruction.Parameters.Count == 0) {
					grammar.Prepare ();
				} else {
					Errors.Add ("Syntax Error: ResetGrammar expects no parameters: ResetGrammar().");
				}
				return true;
				case "AddSymbol":
				if (instruction.Parameters.Count == 1 && instruction.Parameters [0] is string) {
					new Symbol (Output, (string)instruction.Parameters [0], true);
				} else {
					Errors.Add ("Syntax Error: AddSymbol expects 1 parameter: AddSymbol(string symbol).");
				}
				return true;
				case "Execute":
				it = 100;
				if (instruction.Parameters.Count > 1 && instruction.Parameters [1] is Symbol.Member) {
					grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [1];
				} else {
					grammar.ExecutionFilter = Symbol.EmptyMember;
				}
				if (instruction.Parameters.Count > 0) {
					Instruction.ParamToInt (instruction.Parameters [0], ref it);
				}
				grammar.Execute (Output, it, null);
				return true;
				case "ExecuteLSystem":
				it = 100;
				if (instruction.Parameters.Count > 1 && instruction.Parameters [1] is Symbol.Member) {
					grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [1];
				} else {
					grammar.ExecutionFilter = Symbol.EmptyMember;
				}
				if (instruction.Parameters.Count > 0) {
					Instruction.ParamToInt (instruction.Parameters [0], ref it);
				}
				grammar.ExecuteLSystem (Output, it, null);
				return true;
				case "ExecuteCellular":
				it = 100;
				if (instruction.Parameters.Count > 1 && instruction.Parameters [1] is Symbol.Member) {
					grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [1];
				} else {
					grammar.ExecutionFilter = Symbol.EmptyMember;
				}
				if (instruction.Parameters.Count > 0) {
					Instruction.ParamToInt (instruction.Parameters [0], ref it);
				}
				grammar.ExecuteCellular (Output, it, null);
				return true;
				case "ExecuteRule":
				it = 100;
				if (instruction.Parameters.Count > 2 && instruction.Parameters [2] is Symbol.Member) {
					grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [2];
				} else {
					grammar.ExecutionFilter = Symbol.EmptyMember;
				}
				if (instruction.Parameters.Count > 1) {
					Instruction.ParamToInt (instruction.Parameters [1], ref it);
				}
				if (instruction.Parameters.Count > 0 && instruction.Parameters [0] is string) {
					rules = grammar.FindRules ((string)instruction.Parameters [0]);
					if (rules.Count == 0) {
						Errors.Add ("Rules not found '" + (string)instruction.Parameters [0] + "'.");					
					} else {
						grammar.Execute (Output, it, rules);
					}
				}
				return true;
				case "ExecuteRuleLSystem":
				it = 100;
				if (instruction.Parameters.Count > 2 && instruction.Parameters [2] is Symbol.Member) {
					grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [2];
				} else {
					grammar.ExecutionFilter = Symbol.EmptyMember;
				}
				if (instruction.Parameters.Count > 1) {
					Instruction.ParamToInt (instruction.Parameters [1], ref it);
				}
				if (instruction.Parameters.Count > 0 && instruction.Parameters [0] is string) {
					rules = grammar.FindRules ((string)instruction.Parameters [0]);
					if (rules.Count == 0) {
						Errors.Add ("Rules not found '" + (string)instruction.Parameters [0] + "'.");					
					} else {
						grammar.ExecuteLSystem (Output, it, rules);
					}
				}
				return true;
				case "ExecuteRuleCellular":
				it = 100;
				if (instruction.Parameters.Count > 2 && instruction.Parameters [2] is Symbol.Member) {
					grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [2];
				} else {
					grammar.ExecutionFilter = Symbol.EmptyMember;
				}
				if (instruction.Parameters.Count > 1) {
					Instruction.ParamToInt (instruction.Parameters [1], ref it);
				}
				if (instruction.Parameters.Count > 0 && instruction.Parameters [0] is string) {
					rules = grammar.FindRules ((string)instruction.Parameters [0]);
					if (rules.Count == 0) {
						Errors.Add ("Rules not found '" + (string)instruction.Parameters [0] + "'.");					
					} else {
						grammar.ExecuteCellular (Output, it, rules);
					}
				}
				return true;
				case "Iterate":
					if (instruction.Parameters.Count > 0 && instruction.Parameters [0] is Symbol.Member) {
						grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [0];
					} else {
						grammar.ExecutionFilter = Symbol.EmptyMember;
					}
					grammar.SetMembersToAdd (instruction, 1);
					grammar.Iterate (Output, null);
					return true;
				case "IterateLSystem":
					if (instruction.Parameters.Count > 0 && instruction.Parameters [0] is Symbol.Member) {
						grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [0];
					} else {
						grammar.ExecutionFilter = Symbol.EmptyMember;
					}
					grammar.SetMembersToAdd (instruction, 1);
					grammar.IterateLSystem (Output, null);
					return true;
				case "IterateCellular":
								if (instruction.Parameters.Count > 0 && instruction.Parameters [0] is Symbol.Member) {
									grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [0];
								} else {
									grammar.ExecutionFilter = Symbol.EmptyMember;
								}
								grammar.SetMembersToAdd (instruction, 1);
								grammar.IterateCellular (Output, null);
								return true;
				case "IterateRule":
					if (instruction.Parameters.Count > 1 && instruction.Parameters [1] is Symbol.Member) {
						grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [1];
					} else {
						grammar.ExecutionFilter = Symbol.EmptyMember;
					}
					grammar.SetMembersToAdd (instruction, 2);
					if (instruction.Parameters.Count > 0 && instruction.Parameters [0] is string) {
						rules = grammar.FindRules ((string)instruction.Parameters [0]);
						if (rules.Count == 0) {
							Errors.Add ("Rules not found '" + (string)instruction.Parameters [0] + "'.");					
						} else {
							grammar.Iterate (Output, rules);
						}
					}
					return true;
				case "IterateRuleLSystem":
					if (instruction.Parameters.Count > 1 && instruction.Parameters [1] is Symbol.Member) {
						grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [1];
					} else {
						grammar.ExecutionFilter = Symbol.EmptyMember;
					}
					grammar.SetMembersToAdd (instruction, 2);
					if (instruction.Parameters.Count > 0 && instruction.Parameters [0] is string) {
						rules = grammar.FindRules ((string)instruction.Parameters [0]);
						if (rules.Count == 0) {
							Errors.Add ("Rules not found '" + (string)instruction.Parameters [0] + "'.");					
						} else {
							grammar.IterateLSystem (Output, rules);
						}
					}
					return true;
				case "IterateRuleCellular":
					if (instruction.Parameters.Count > 1 && instruction.Parameters [1] is Symbol.Member) {
						grammar.ExecutionFilter = (Symbol.Member)instruction.Parameters [1];
					} else {
						grammar.ExecutionFilter = Symbol.EmptyMember;
					}
					grammar.SetMembersToAdd (instruction, 2);
					if (instruction.Parameters.Count > 0 && instruction.Parameters [0] is string) {
						rules = grammar.FindRules ((string)instruction.Parameters [0]);
						if (rules.Count == 0) {
							Errors.Add ("Rules not found '" + (string)instruction.Parameters [0] + "'.");					
						} else {
							grammar.IterateCellular (Output, rules);
						}
					}
					return true;
				case "TryRule":
					if (instruction.Parameters.Count > 0 && instruction.Parameters [0] is string) { //first check to make sure instruction can even execute
						rules = grammar.FindRules ((string)instruction.Parameters [0]);
						if (rules.Count == 0) {
							Errors.Add ("Rule not found '" + (string)instruction.Parameters [0] + "'.");					
						} else {
							if (instruction.Parameters.Count > 1) {

								List<Rule> altRules = new List<Rule>();
								for (int n = 1; n < instruction.Parameters.Count; n++) {
									List<Rule> altRule = grammar.FindRules ((string)instruction.Parameters [n]);
									if (altRule.Count == 0) {
										Errors.Add ("Alternative rule not found '" + (string)instruction.Parameters [n] + "'.");					
									} else {
										foreach (Rule r in altRule) {
											altRules.Add(r);
										}
									}
								}
								if (!grammar.Iterate (Output, rules)) {
									grammar.Iterate (Output, altRules);
								}
							} else {
								Errors.Add ("No alternative rule(s) detected.");
							}
						}
					}
					return true;
				case "TryRuleLoop":
					if (instruction.Parameters.Count >= 3 && instruction.Parameters [0] is string) {
						rules = grammar.FindRules ((string)instruction.Parameters [0]); //top level rule
						if (rules.Count == 0) {
							Errors.Add ("Rules not found '" + (string)instruction.Parameters [0] + "'.");					
						} else {
							if (!(instruction.Parameters [1] is int)) {
								Errors.Add ("'" + instruction.Parameters [1] + "' is not an int.");
							} else {
								if (!grammar.Iterate (Output, rules)) {
									List<Rule> altRules = new List<Rule>();
									for (int n = 2; n < instruction.Parameters.Count; n++) {
										List<Rule> altRule = grammar.FindRules ((string)instruction.Parameters [n]);
										if (altRule.Count == 0) {
											Errors.Add ("Alternative rule not found '" + (string)instruction.Parameters [n] + "'.");					
										} else {
											foreach (Rule r in altRule) {
												altRules.Add(r);
											}
										}
									}
									for (int i = 0; i < (int)instruction.Parameters [1]; i++) {
										grammar.Iterate (Output, altRules);
										if (grammar.Iterate (Output, rules)) {
											break;
										}
									}
								}
							}
						}
					} else {
						Errors.Add ("Incorrect parameters for TryRuleLoop. Usage: TryRuleLoop(\"rule\", # of max attemps, \"alternative rule\")");
					}
					return true;
				case "ReportText":
					if (instruction.Parameters.Count == 1 && Instruction.ParamToString (instruction.Parameters [0], ref file)) {
						if (Context.MessageTarget != null) {
							Context.MessageTarget.HandleMessage (1100, file);
						}
					} else {
						Errors.Add ("Syntax Error: use ReportText(string text)");
					}
					return true;
				case "ReportExpression":
					if (Context.MessageTarget != null) {
						Context.MessageTarget.HandleMessage (1100, output);
					}
					return true;
				case "OpenFile":
					if (instruction.Parameters.Count == 1 && Instruction.ParamToString (instruction.Parameters [0], ref file)) {
						output.OpenFile (StringUtils.ResolveRelativePath (file, Context.FileContext));
					} else {
						Errors.Add ("Syntax Error: use OpenFile(string filename)");
					}
					return true;
				case "SaveFile":
					if (instruction.Parameters.Count == 1 && Instruction.ParamToString (instruction.Parameters [0], ref file)) {
						output.SaveFile (StringUtils.ResolveRelativePath (file, Context.FileContext));
					} else {
						Errors.Add ("Syntax Error: use SaveFile(string filename)");
					}
					return true;
				case "DoLayout":
					it = 1;
					if (instruction.Parameters.Count == 0 || (instruction.Parameters.Count == 1 && Instruction.ParamToInt (instruction.Parameters [0], ref it))) {
						View.Expression = Output;
						View.DoLayout (it, 0.05f);
					}
					return true;
				case "Untangle":
					View.Expression = output;
					View.Untangle(instruction.Parameters);
					return true;
				case "CenterGraph":
					if (instruction.Parameters.Count == 0) {
						View.Expression = output;
						View.CenterExpression();
					} else {
						Errors.Add ("Syntax Error: use CenterGraph()");
					}
					return true;
				case "AlignLongestAxis":
					f = 0;
					if (instruction.Parameters.Count == 0 || (instruction.Parameters.Count == 1 && Instruction.ParamToFloat (instruction.Parameters [0], ref f))) {
						View.Expression = output;
						View.AlignLongestAxis(f);
					} else {
						Errors.Add ("Syntax Error: use AlignLongestAxis(float angle = 0)");
					}
					return true;
				case "CreateString":
					output = DefaultConstructions.CreateString (this, instruction.Parameters);
					return true;
				case "CreateTileMap":
					output = DefaultConstructions.CreateTileMap (this, instruction.Parameters);
					return true;
				case "CreateLinearGraph":
					output = DefaultConstructions.CreateLinearGraph (this, instruction.Parameters);
					return true;
				case "CreateTree":
					output = DefaultConstructions.CreateTree (this, instruction.Parameters);
					return true;
				case "CreateGraphGrid":
					output = DefaultConstructions.CreateGraphGrid (this, instruction.Parameters);
					return true;
				case "CreateGraphHexGrid":
					output = DefaultConstructions.CreateGraphHexGrid (this, instruction.Parameters);
					return true;
				case "CreateDelaunayTriangles":
					output = DefaultConstructions.CreateDelaunayTriangles (this, instruction.Parameters, true);
					return true;
				case "CreateVoronoiGraph":
					output = DefaultConstructions.CreateVoronoiGraph (this, instruction.Parameters);
					return true;
			case "ConvertToString":
				output = ConverterToString.ConvertToString (output, instruction.Parameters);
				return true;
			case "ConvertDirectedGraphToString":
				output = ConverterToString.ConvertDirectedGraphToString (output, instruction.Parameters);
				return true;
				case "ConvertTileMapToGraph":
					output = ConverterToGraph.ConvertTileMapToGraph (output, instruction.Parameters);
					return true;
				case "ConvertVoronoiToGraph":
					output = ConverterToGraph.ConvertVoronoi (output, Grammar.Alphabet);
					return true;
				case "ConvertStringToGraph":
					output = ConverterToGraph.ConvertToLinearGraph (output, instruction.Parameters);
					return true;
				case "ConvertTileMapToVoronoi":
					output = ConverterToGraph.ConvertTileMapToVoronoi (output, instruction.Parameters);
					return true;
				case "ConvertToTileMap":
			output = ConverterToTileMap.ConvertToTileMap (output, instruction.Parameters);
					return true;
				case "ConvertToRecipe":
					output = ConverterToString.ConvertToRecipe (output);
					return true;
				case "ConvertToFilteredRecipe":
					output = ConverterToString.ConvertToFilteredRecipe (output, instruction.Parameters);
					return true;
				case "ConvertToContentRecipe":
					output = ConverterToString.ConvertToContentRecipe (output, instruction.Parameters);
					return true;
				case "MirrorHorizontal":
					output = TileMapTools.MirrorHorizontal (output);
					return true;
				case "MirrorVertical":
					output = TileMapTools.MirrorVertical (output);
					return true;
				case "ExpandAndMirrorHorizontal":
					output = TileMapTools.ExpandAndMirrorHorizontal (output);
					return true;
				case "ExpandAndMirrorVertical":
					output = TileMapTools.ExpandAndMirrorVertical (output);
					return true;
				case "ExpandAndCopyHorizontal":
					output = TileMapTools.ExpandAndCopyHorizontal (output, instruction.Parameters);
					return true;
				case "ExpandAndCopyVertical":
					output = TileMapTools.ExpandAndCopyVertical (output, instruction.Parameters);
					return true;
			case "Reverse":
				output = StringUtils.Reverse (output);
				return true;
				case "SplitTiles":
					output = TileMapTools.SplitTiles (output, instruction.Parameters);
					return true;
				case "ShrinkWrap":
					output = TileMapTools.ShrinkWrap (output, instruction.Parameters);
					return true;
				case "AddBorder":
					output = TileMapTools.AddBorder (output, instruction.Parameters);
					return true;
				case "AddRow":
					output = TileMapTools.AddRow(output, instruction.Parameters);
					return true;
				case "AddColumn":
					output = TileMapTools.AddColumn(output, instruction.Parameters);
					return true;
				case "Crop":
					output = TileMapTools.Crop (output, instruction.Parameters);
					return true;
				case "CropToMarker":
					output = TileMapTools.CropToMarker (output, instruction.Parameters);
					return true;
				case "Filter":
					if (output.Type == ExpressionType.TileMap) {
						output = TileMapTools.Filter (output, instruction.Parameters);
						return true;
					} else if (output.Type == ExpressionType.String) {
						output = StringUtils.Filter(output, instruction.Parameters);
						return true;
					}
					return false;
				case "AnalyzeTileMap":
					output = TileMapTools.AnalyzeTileMap (output, instruction.Parameters);
					return true;
				case "SetRandomSeed":
					if (instruction.Parameters.Count != 1 || !Instruction.ParamToString (instruction.Parameters [0], ref file)) {
						Errors.Add ("Syntax Error: use SetRandomSeed(string seed).");
					} else {
						Random = new System.Random (file.GetHashCode ());
					}
					return true;
				case "RandomizeSeed":
					Random = new System.Random ();
					return true;
				case "GenerateError":
					string message = "";
					if (instruction.Parameters.Count != 2 || !Instruction.ParamToString (instruction.Parameters [0], ref file) || !Instruction.ParamToString (instruction.Parameters [1], ref message)) {
						Errors.Add ("Syntax Error: use GenerateError(string searchPattern, string message).");
					} else if (output.IncludesPattern(new Expression(this, file))) {
						Errors.Add (message);
					}
					return true;
				case "SetRegister":
				if (instruction.Parameters.Count != 2 || !Instruction.ParamToString(instruction.Parameters[0], ref file)) {
					Errors.Add("Syntax Error: use SetRegister(string register, value)");
				} else {
					Context.SetRegister (file, instruction.Parameters [1]);
				}
				return true;
				case "AddRegister":
					if (instruction.Parameters.Count != 2 || !Instruction.ParamToString(instruction.Parameters[0], ref file)) {
						Errors.Add("Syntax Error: use AddRegister(string register, value)");
					} else {
						Context.SetIfUnset (file, instruction.Parameters [1]);
					}
					return true;
				case "IncrementRegister":
					if (instruction.Parameters.Count == 0 || instruction.Parameters.Count > 2 || !Instruction.ParamToString (instruction.Parameters [0], ref file)) {
						Errors.Add("Syntax Error: use IncrementRegister(string register, value = 1)");
					} else if (instruction.Parameters.Count == 2) {
						Context.IncrementRegister (file, instruction.Parameters [1]);
					} else {
						Context.IncrementRegister (file, 1);
					}
					return true;
					case "DecrementRegister":
					if (instruction.Parameters.Count == 0 || instruction.Parameters.Count > 2 || !Instruction.ParamToString (instruction.Parameters [0], ref file)) {
						Errors.Add("Syntax Error: use DecrementRegister(string register, value = 1)");
					} else if (instruction.Parameters.Count == 2) {
						Context.DecrementRegister (file, instruction.Parameters [1]);
					} else {
						Context.DecrementRegister (file, 1);
					}
					return true;
					case "MultiplyRegister":
						if (instruction.Parameters.Count != 2 || !Instruction.ParamToString (instruction.Parameters [0], ref file)) {
							Errors.Add("Syntax Error: use MultiplyRegister(string register, value)");
						} else {
							Context.MultiplyRegister (file, instruction.Parameters [1]);
						}
						return true;
					case "DivideRegister":
						if (instruction.Parameters.Count != 2 || !Instruction.ParamToString (instruction.Parameters [0], ref file)) {
							Errors.Add("Syntax Error: use DivideRegister(string register, value)");
						} else {
							Context.DivideRegister (file, instruction.Parameters [1]);
						}
						return true;
					case "RemoveRegister":
						if (instruction.Parameters.Count != 1 || !Instruction.ParamToString (instruction.Parameters [0], ref file)) {
							Errors.Add("Syntax Error: use RemoveRegister(string register)");
						} else {
							Context.RemoveRegister (file);
						}
						return true;
				case "ClearRegisters":
					Context.ClearRegisters ();
					return true;
			case "TrackNonTerminals":
				if (instruction.Parameters.Count != 1 || !Instruction.ParamToBool(instruction.Parameters[0], ref b)) {
					Errors.Add ("Syntax Error: use TrackNonTerminals(bool value)");
				} else if (b != Grammar.TrackNonTerminals){
					Grammar.TrackNonTerminals = b;
					if (b) {
						output.PopulateNonTerminals();
					} else {
						output.NonTerminals = null;
					}
				}
				return true;
			}
			return false;
		}
	}

}
