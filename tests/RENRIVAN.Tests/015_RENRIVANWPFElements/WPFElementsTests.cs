/*
 * Tests EventBinder, which hooks a named event of a DependencyObject and on each firing runs its
 * Action or its ICommand with CommandParameter, and tests the axis bounds PlotHelper gives for a
 * data range. Owner raises Fired on demand, and Command reports Enabled from CanExecute and
 * records the parameter it was executed with.
 */
using System;
using System.Windows;
using System.Windows.Input;
using RENRIVAN.Common;
using RENRIVAN.WPFElements;
using Xunit;

namespace RENRIVAN.Tests.WPFElements
{
    /// <summary>
    /// The jobs of 015 that run without WPF: routing an owner's event to a command, and the axis
    /// range a plot fits its value scales to.
    /// </summary>
    public class WPFElementsTests
    {
        public class Owner : DependencyObject
        {
            public event EventHandler Fired;

            public void Fire() => Fired?.Invoke(this, EventArgs.Empty);
        }

        private class Command : ICommand
        {
            public bool Enabled = true;
            /// <summary>
            /// The parameter of the last Execute call, or null if nothing has run since it was
            /// cleared.
            /// </summary>
            public object Executed;

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter) => Enabled;

            public void Execute(object parameter) => Executed = parameter;
        }

        [Fact]
        public void EventBinder_RunsTheCommandWhenTheOwnersEventFires()
        {
            var owner = new Owner();
            var command = new Command();
            var binder = new EventBinder { Command = command, CommandParameter = 5 };

            // The event is found by name; nameof keeps that name in step with the declaration.
            binder.BindEvent(owner, nameof(Owner.Fired));
            owner.Fire();
            Assert.Equal(5, command.Executed);

            command.Executed = null;
            // After Dispose the event is unhooked, so firing no longer reaches the command.
            binder.Dispose();
            owner.Fire();
            Assert.Null(command.Executed);
        }

        [Fact]
        public void EventBinder_PrefersTheActionAndSkipsADisabledCommand()
        {
            var command = new Command { Enabled = false };
            object acted = null;
            // The command is disabled while an Action is set.
            var binder = new EventBinder { Command = command, CommandParameter = "p", Action = p => acted = p };

            // The Action runs with CommandParameter, regardless of the disabled command.
            binder.Execute();
            Assert.Equal("p", acted);

            binder.Action = null;
            // Without an Action, the disabled command is skipped and Executed stays null.
            binder.Execute();
            Assert.Null(command.Executed);

            // An event name the owner does not have is rejected with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => binder.BindEvent(new Owner(), "Missing"));
        }

        [Fact]
        public void PlotAutoRange_RoundsTheDataExtentOutToTheScaleBounds()
        {
            // 3 to 87 widens outward to whole tens: 0 to 90.
            var range = PlotHelper.GetAxisBounds(3, 87);
            Assert.Equal(0, range.Min);
            Assert.Equal(90, range.Max);

            // Negative data gives the mirrored bounds, and a single value is padded by a tenth of
            // its decade.
            var negative = PlotHelper.GetAxisBounds(-87, -3);
            Assert.Equal(-90, negative.Min);
            Assert.Equal(0, negative.Max);
            var single = PlotHelper.GetAxisBounds(250, 250);
            Assert.Equal(240, single.Min);
            Assert.Equal(260, single.Max);
        }
    }
}
