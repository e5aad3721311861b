/*
 * Character trie that collects words from text and lists completions for a prefix. Add walks one
 * character per level and marks the node where the text ends or hits a non-word character, so
 * Add("cat, dog") stores only "cat". Expressions finds the node for a prefix and gathers every
 * stored suffix below it. What counts as a non-word character comes from
 * TranslationProviderAutoSuggest.INSTANCE, which must exist before Add is called.
 */
using System;
using System.Collections.Generic;

namespace StudioPlugin.TranslationProvider.Common
{
    class PrefixTree
    {

        /// <summary>
        /// True when some added text ended at this node.
        /// </summary>
        protected bool isWord;
        private SortedDictionary<char, PrefixTree> children;
        
        public PrefixTree()
        {
            this.isWord = false;
            this.children = new SortedDictionary<char, PrefixTree>();
        }
        public virtual void Add(string text)
        {
            // The pattern is the configured non-word regex anchored at the start. With the default
            // \W, Add("ab c") marks the node reached after "ab".
            if (System.Text.RegularExpressions.Regex.IsMatch(text, "^"+TranslationProviderAutoSuggest.INSTANCE.nonWordRe)) this.isWord = true;
            else if (text.Equals("")) this.isWord = true;
            else {
                // The indexer throws when no child exists for this character. The catch then
                // creates the child through emptyInstance, so subclasses get nodes of their own
                // type, and retries the Add.
                try {
                    this.children[text[0]].Add(text.Substring(1));
                } catch {
                    this.children[text[0]] = this.emptyInstance();
                    this.children[text[0]].Add(text.Substring(1));
                }
            }
        }

        /// <summary>
        /// Factory for child nodes; subclasses override it so the entire tree uses their type.
        /// </summary>
        protected virtual PrefixTree emptyInstance()
        {
            return new PrefixTree();
        }

        /// <summary>
        /// Returns the node reached by following the prefix character by character, this node for
        /// "", or null if the path is missing.
        /// </summary>
        private PrefixTree subtree(string prefix) 
        {
            if (prefix == "") return this;

            PrefixTree result;
            if (!this.children.TryGetValue(prefix[0], out result)) result = null;
            if (result == null) return null;
            else return result.subtree(prefix.Substring(1));

        }

        /// <summary>
        /// Suffixes relative to this node, including "" when a word ends here; each child's results
        /// are prefixed with its key character.
        /// </summary>
        protected virtual SortedSet<string> allExpressions()
        {
            SortedSet<string> result = new SortedSet<string>();
            if (this.isWord) result.Add("");
            foreach (KeyValuePair<char, PrefixTree> pair in this.children)
            {
                foreach (string s in pair.Value.allExpressions()) result.Add(pair.Key + s);
            }
            return result;
        }

        /// <summary>
        /// After Add("cat") and Add("car"), Expressions("ca") yields "car" and "cat". The prefix
        /// itself is also added when the root node is marked as a word end.
        /// </summary>
        public SortedSet<string> Expressions(string prefix)
        {
            SortedSet<string> result = new SortedSet<string>();
            if (this.isWord) result.Add(prefix);
            PrefixTree sub = this.subtree(prefix);
            if (sub != null)
            {
                foreach (string s in sub.allExpressions()) result.Add(prefix + s);
            }
            return result;

        }

        /// <summary>
        /// A root that has no children counts as empty even if it is marked as a word end.
        /// </summary>
        public bool IsEmpty
        {
            get { return this.children == null || this.children.Count==0; }
        }
        
    }

}
