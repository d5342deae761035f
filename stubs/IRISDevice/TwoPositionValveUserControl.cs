// Stand-in for the maker's IRISDevice library: the control that shows a two-position valve and
// moves it to A or B.
using IRISDevice.Serial.VICIValco;
using System.Windows;
using System.Windows.Controls;

namespace IRISDevice.Serial.VICI
{
    public class TwoPositionValveUserControl : UserControl
    {
        private readonly TextBlock positionText = new TextBlock { Text = "Position: -" };
        private ViciValves valves;
        private VICIControl<ValvePosition2> valve;

        public TwoPositionValveUserControl()
        {
            var panel = new StackPanel { Margin = new Thickness(5) };
            panel.Children.Add(new TextBlock { Text = "Valve", FontWeight = FontWeights.Bold });
            panel.Children.Add(positionText);
            panel.Children.Add(PositionButton(ValvePosition2.A));
            panel.Children.Add(PositionButton(ValvePosition2.B));
            Content = panel;
        }

        public void SetValve(ViciValves valves, VICIControl<ValvePosition2> valve)
        {
            this.valves = valves;
            this.valve = valve;
        }

        private Button PositionButton(ValvePosition2 position)
        {
            var button = new Button { Content = position.ToString(), Margin = new Thickness(0, 5, 0, 0) };
            button.Click += (sender, e) => MoveTo(position);
            return button;
        }

        private void MoveTo(ValvePosition2 position)
        {
            if (valve == null)
            {
                return;
            }
            valves.Send($"{valve.ValveID}GO{position}\r");
            positionText.Text = $"Position: {position}";
        }
    }
}
