/*
 * Trie that also remembers, at each word end, the text that followed the word, so suggestions can
 * run past a single word. base.Add recurses through the virtual Add of child nodes, which are
 * created as this type. The override therefore runs at every level and stores a follower at the
 * node where the word stopped. When listing, each follower is offered as " " plus the follower,
 * then again with its last word removed, and so on, bounded by the configured count and length.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace StudioPlugin.TranslationProvider.Common
{
    class PrefixTreeWithFollowers : PrefixTree
    {
        /// <summary>
        /// Texts that followed a word ending at this node, with leading non-word characters
        /// removed; null until the first one.
        /// </summary>
        private SortedSet<string> followers;
        /// <summary>
        /// Shared by all nodes and built on first use from the configured regexes.
        /// </summary>
        private static Regex  endWord = null;
        /// <summary>
        /// Counts recursiveAddFollower calls; shared by all nodes and reset per node in
        /// allExpressions.
        /// </summary>
        private static int followersCount = 0;

        public PrefixTreeWithFollowers() : base()
        {
            this.followers = null;
        }

        public override void Add(string text)
        {
            base.Add(text);
            // Only the call that reaches the word end sees text starting with a non-word
            // character. For example " dog runs" is stored as "dog runs".
            if (System.Text.RegularExpressions.Regex.IsMatch(text, "^" + TranslationProviderAutoSuggest.INSTANCE.nonWordRe))
            {
                if (this.followers == null) this.followers = new SortedSet<string>();
                this.followers.Add(System.Text.RegularExpressions.Regex.Replace(text, "^" + TranslationProviderAutoSuggest.INSTANCE.nonWordRe + "+", ""));
            }
        }

        protected override PrefixTree emptyInstance()
        {
            return new PrefixTreeWithFollowers();
        }

        protected override SortedSet<string> allExpressions()
        {
            SortedSet<string> result = base.allExpressions();
        // The reset comes after base.allExpressions has processed the children, so the count limit
        // applies separately to each node's followers.
        followersCount = 0;
            if (this.isWord && this.followers!=null)
            {
                foreach (string s in this.followers) recursiveAddFollower(result, s);
            }
            return result;
        }

        /// <summary>
        /// With an interval of 1, "dog runs fast" adds " dog runs fast", " dog runs" and " dog" in
        /// turn. A parent then prefixes these, for example giving "cat dog runs".
        /// </summary>
        private static void recursiveAddFollower(SortedSet<string> result, string follower)
        {
            // Each call counts against withFollowersCount, and recursion stops once the count is
            // exceeded.
            if (++followersCount > TranslationProviderAutoSuggest.INSTANCE.withFollowersCount) return;
            if (follower.Length < TranslationProviderAutoSuggest.INSTANCE.withFollowersLength) result.Add(" " + follower);
            if (endWord == null) // Initialize Regex lazily to ensure that the preference are initialized as it is a static var and plugin is instantiated first
                endWord = new Regex("("+TranslationProviderAutoSuggest.INSTANCE.nonWordRe.ToString()+")+(" + 
                         TranslationProviderAutoSuggest.INSTANCE.wordRe.ToString()+")+(" + 
                         TranslationProviderAutoSuggest.INSTANCE.nonWordRe.ToString()+")*$"); 
            // IsMatch is not anchored, so any non-word character, such as a space between words,
            // triggers another shortening.
            if (TranslationProviderAutoSuggest.INSTANCE.nonWordRe.IsMatch(follower))
            {
                // endWord removes a trailing run of non-word characters, a word and any trailing
                // non-word characters, once per interval step. With an interval of 2, "dog runs
                // fast" becomes "dog".
                for (int i = 0; i < TranslationProviderAutoSuggest.INSTANCE.withFollowersInterval; i++) follower = endWord.Replace(follower, "");
                recursiveAddFollower(result, follower);
            }
        }
    }
}
