namespace PrilaNex.net
{
    using System;
    using System.Windows;
    using System.Windows.Threading;

    internal class InputPromptContext : WindowContext
    {
        DispatcherTimer timer;
        readonly DateTime startTime = DateTime.Now;
        string _Title, _Input = "";

        public InputPromptContext(string message, string key, int timeout, string inputType)
        {
            this.Message = message + " " + key;
            this.Timeout = timeout;
            this.InputType = inputType;
            // Input starts null, not the empty field default.
            this.Input = null;
            this.OnSubmitCommand = new DelegateCommand(this.OnSubmit);
            this.Title = "Provide " + key;
            // Ticks run on the dispatcher of the constructing thread, so the context must be
            // created on the UI thread.
            this.timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, this.timer_Tick, Dispatcher.CurrentDispatcher);
            this.timer.Start();
        }

        public string Message { get; }
        public int Timeout { get; }
        string InputType { get; }
        public bool IsPassword => this.InputType == "password";

        void timer_Tick(object sender, EventArgs e)
        {
            // Whole seconds elapsed are floored, so with Timeout 30 and 30.9 s gone this gives 0
            // and the prompt stays open; cancel fires only once it goes negative, about Timeout +
            // 1 seconds after construction.
            int TimeRemaining = this.Timeout - (int)Math.Floor((DateTime.Now - this.startTime).TotalSeconds);
            this.TimeRemaining = TimeRemaining.ToString() + " seconds";
            this.RaisePropertyChanged(nameof(this.TimeRemaining));
            if (TimeRemaining < 0)
            {
                this.RaiseCanceled();
            }
        }
        public override void OnClosed()
        {
            if (this.timer != null)
            {
                // Stopping and unhooking the tick keeps a late tick from raising cancel again
                // after the window has closed.
                this.timer.Stop();
                this.timer.Tick -= this.timer_Tick;
            }
            this.timer = null;
            base.OnClosed();
        }

        public string TimeRemaining { get; private set; }
        public string Title
        {
            get => this._Title;
            private set
            {
                this._Title = value;
                this.RaisePropertyChanged(nameof(this.Title));
            }
        }
        public string Input { get => this._Input;
            set { this._Input = value; this.RaisePropertyChanged(nameof(this.Input)); } 
        }
        public bool Accepted { get; private set; }
        public DelegateCommand OnSubmitCommand { get; private set; }
        void OnSubmit(DelegateCommand command)
        {
            this.Accepted = true;
            // Submit closes through the same cancel path as a timeout, so callers must read
            // Accepted rather than the close reason to tell them apart.
            this.RaiseCanceled();
        }
    }
}
