/*
 * Keeps a GenerationSystem's modules and their links in step with the graph being edited. Each
 * node symbol records its module's name in a "module" member: AddSymbol looks that module up, or
 * creates it from the label, and copies the entity position to it. Adding an edge makes the start
 * node's module an input of the end node's module, and a Check source also records the end as an
 * output. DeleteSelectedSymbols undoes these links and removes modules before the base class
 * deletes the symbols themselves.
 */
using System.Collections.Generic;
using System.Linq;
using Phantom.Core;
using Phantom.Graphics;
using Microsoft.Xna.Framework;
using PhantomGrammar.GrammarCore;
using Microsoft.Xna.Framework.Graphics;
using PhantomGrammar.Renderers;
using Phantom.Utils;

namespace PhantomGrammar.Editors
{
    public class SystemEditor : ExpressionEditor
    {
        /// <summary>
        /// Modules in this system are found by the name stored in each symbol's "module" member.
        /// </summary>
        private GenerationSystem system;

        // Constructor
        public SystemEditor(SpriteFont font, Rectangle bounds, string name, bool ruleEditor, GenerationSystem system)
            : base(font, bounds, name, ruleEditor)
        {
            this.system = system;
        }

        // Connect up syntactic sugar for syncing with the system
        protected override SymbolEntity AddSymbol(Symbol symbol, bool addToEntities)
        {
            // Handle expression syntactic sugar
            SymbolEntity entity = null;
            if (!symbol.IsEdge())
            {
                // Look up the module this symbol already refers to
                string moduleName = symbol.GetMemberValue<string>("module", "");
                Module module = null;

                // An empty name skips the lookup, so a symbol without a module always gets a new
                // one.
                if (moduleName != "")
                {
                    module = system.GetModule(moduleName);
                }

                if (module == null)
                {
                    // The new module is named from the symbol's label, and the module's Name is
                    // written back so later lookups find this module.
                    module = system.AddModule(symbol.Label);
                    symbol.SetMember("module", module.Name);
                }
                else if (module is Check)
                {
                    symbol.SetMember("shape", "diamond");
                    symbol.SetMember("size", 30.0f);
                }

                entity = base.AddSymbol(symbol, addToEntities);
                // Copied after the base call, because the entity and its position come from
                // base.AddSymbol.
                module.Position = entity.Position;
            }
            else
            {
                entity = base.AddSymbol(symbol, addToEntities);

                // Runs once the edge is in the expression; DeleteSelectedSymbols also calls this
                // before DeleteConnections reads Inputs and Outputs.
                symbol.ParentExpression.CreateInputsAndOutputs();

                string s1 = symbol.Start.GetMemberValue<string>("module", "");
                string s2 = symbol.End.GetMemberValue<string>("module", "");
                if (s1 != null && s2 != null)
                {
                    Module source = system.GetModule(s1);
                    Module target = system.GetModule(s2);
                    // The link follows the edge's direction: the start node's module feeds the end
                    // node's module.
                    target.AddInput(source);

                    // If we are connected to a check, add our output
                    if (source is Check)
                    {
                        (source as Check).AddOutput(s2);
                    }
                }
            }

            return entity;
        }

        public override void DeleteSelectedSymbols()
        {
            // Rebuilt first so that DeleteConnections walks the edges as they stand now.
            expression.CreateInputsAndOutputs();

            for (int i = 0; i < Selected.Count; i++)
            {
                Symbol symbol = Selected[i].Symbol;
                if (symbol.HasMember("module"))
                {
                    // The connections are removed before the module, since DeleteConnections finds
                    // modules by name in the system.
                    DeleteConnections(symbol);
                    system.RemoveModule(symbol.GetMemberValue<string>("module", ""));
                }

                if (symbol.IsEdge())
                {
                    // Remove the output from the check
                    string s1 = symbol.Start.GetMemberValue<string>("module", "");
                    string s2 = symbol.End.GetMemberValue<string>("module", "");
                    if (s1 != null && s2 != null)
                    {
                        Module source = system.GetModule(s1);
                        Module target = system.GetModule(s2);
                        // The target's module is gone when its node was deleted first
                        if (target != null)
                        {
                            target.Inputs.Remove(source);
                        }

                        // If we are connected to a check, remove our output
                        if (source is Check)
                        {
                            (source as Check).RemoveOutput(s2);
                        }
                    }
                }
            }

            // Finish with the base, which removes the underlying symbol as well
            base.DeleteSelectedSymbols();
        }

        /// <summary>
        /// For each outgoing edge, removes this node's module from the target's inputs and drops
        /// the Check output. For each incoming edge, only the upstream Check output is dropped,
        /// since this node's own module is removed right after.
        /// </summary>
        private void DeleteConnections(Symbol symbol)
        {
            string m1 = symbol.GetMemberValue<string>("module", "");
            string m2 = null;

            for (int i = 0; i < symbol.Outputs.Count; i++)
            {
                m2 = symbol.Outputs[i].End.GetMemberValue<string>("module", "");

                if (m1 != null && m2 != null)
                {
                    Module source = system.GetModule(m1);
                    Module target = system.GetModule(m2);
                    if (target != null)
                    {
                        target.Inputs.Remove(source);
                    }

                    // If we are connected to a check, remove our output
                    if (source is Check)
                    {
                        (source as Check).RemoveOutput(m2);
                    }
                }
            }

            // From here, m2 is this node's module, the target of every incoming edge.
            m2 = symbol.GetMemberValue<string>("module", "");
            for (int i = 0; i < symbol.Inputs.Count; i++)
            {
                m1 = symbol.Inputs[i].Start.GetMemberValue<string>("module", "");

                if (m1 != null && m2 != null)
                {
                    Module source = system.GetModule(m1);
                    Module target = system.GetModule(m2);

                    // If we are connected to a check, remove our output
                    if (source is Check)
                    {
                        (source as Check).RemoveOutput(m2);
                    }
                }
            }
        }
    }
}
