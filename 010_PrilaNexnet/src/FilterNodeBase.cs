/*
 * Base for filter-tree nodes: each keeps a parent link and offers delete and nest commands that
 * ask the parent to delete or nest this node. The structural operations are empty virtuals, so a
 * node type that does not override them ignores them.
 */
using System;

namespace PrilaNex.net
{
    abstract class FilterNodeBase : PropertyChangedNotifier
    {
        protected FilterNodeBase parent;

        public abstract void VisitConditions(Action<FilterTree.FilterCondition> visitor);

        public FilterNodeBase(FilterNodeBase parent)
        {
            this.parent = parent;
            DeleteCommand = new DelegateCommand(OnDeleteCommandExecuted);
            NestCommand = new DelegateCommand(OnNestCommandExecuted);
        }

        private void OnNestCommandExecuted(DelegateCommand command)
        {
            // With no parent, as at a root, both commands do nothing.
            parent?.Nest(this);
        }

        private void OnDeleteCommandExecuted(DelegateCommand command)
        {
            parent?.Delete(this);
        }

        public DelegateCommand DeleteCommand { get; private set; }

        public DelegateCommand NestCommand { get; private set; }

        public virtual void Delete(FilterNodeBase child) { }

        public virtual void Nest(FilterNodeBase child) { }

        public virtual void Add(FilterNodeBase child) { }

        public virtual void Replace(FilterNodeBase source, FilterNodeBase child) { }

        /// <summary>
        /// The base version only rewires this node's own link.
        /// </summary>
        public virtual void SetParent(FilterNodeBase parent) { this.parent = parent; }

        public virtual FilterNodeBase GetParent() { return parent; }
    };
}
