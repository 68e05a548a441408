/*
 * Window showing fixed help text that lists single-letter commands and what each reads or sets.
 * The lower-case letters come first, then S and L, then upper-case letters under a firmware
 * heading. The text is kept in a private string exposed through AllCommands. The constructor makes
 * the window its own data context so markup bindings can reach that property.
 */
using System.Windows;

namespace MireLin
{
    /// <summary>
    /// Interaction logic for WindowCommand.xaml
    /// </summary>
    public partial class WindowCommand : Window
    {
        /// <summary>
        /// No code here assigns this public field, so it stays null unless set from outside.
        /// </summary>
        public HologramCameraWindow HCW;

        /// <summary>
        /// Lines end with carriage return and line feed, and each entry starts with four spaces and
        /// an asterisk. The k and w entries have no description.
        /// </summary>
        private string allCommands = "    * a : current board temperature\r\n    * b : current laser temperature\r\n    * c : serial number\r\n    * d : PID-value Kd\r\n    * e : firmware revision\r\n    * f : target laser temperature\r\n    * g : laser temp comp K\r\n    * h : laser maximum current\r\n    * i : PID-value Ki\r\n    * j : turn laser diode on or off\r\n    * k : \r\n    * l : set current used for laser\r\n    * m : use current modulation\r\n    * n : set TEC value\r\n    * o : switch to test-mode\r\n    * p : PID-value Kp\r\n    * q : enable or disable the TEC chip\r\n    * r : change current converting value K\r\n    * s : change current converting value M\r\n    * t : target temp, before compensation\r\n    * u : modulation step time\r\n    * v : modulation step size\r\n    * w :\r\n    * x : modulation steps\r\n    * y : max measured laser temperature\r\n    * z : min measured laser temperature\r\n\r\n    * S : save parameters \r\n    * L : load parameters\r\n\r\n    Firmware 13:\r\n    * A : Total time active\r\n    * B : Total time lasing\r\n    * C : PID value\r\n    * D : Time per lap\r\n    * E : Sample time\r\n    * F : Debug message in numbers\r\n    * G : Minimum life temperature\r\n    * H : Maximum life temperature\r\n";
        public string AllCommands
        {
            get
            {
                return allCommands;
            }
            // No change notification is raised, so a view already bound keeps the old text.
            set
            {
                allCommands = value;
            }
        }
        public WindowCommand()
        {
            InitializeComponent();
            this.DataContext = this;
        }
    }
}
