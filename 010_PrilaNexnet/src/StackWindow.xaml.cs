/*
 * Window whose XAML markup is loaded around a StackContext passed to its base.
 */
using System.Dynamic;

namespace PrilaNex.net
{
    partial class StackWindow : PrilaNexWindow
    {
        /// <summary>
        /// The base constructor gets the context before InitializeComponent runs.
        /// </summary>
        public StackWindow(StackContext context) : base(context)
        {InitializeComponent();}
    }
}
