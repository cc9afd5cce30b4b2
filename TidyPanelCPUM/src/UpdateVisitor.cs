using LibreHardwareMonitor.Hardware;

namespace TidyPanelCPUM
{
    /// <summary>
    /// Updates every hardware of the computer and its sub-hardware, so the sensors hold fresh
    /// values for the readings of this loop.
    /// </summary>
    internal sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(Computer computer)
        {
            foreach (var hw in computer.Hardware)
                VisitHardware(hw);
        }

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (var sub in hardware.SubHardware)
                VisitHardware(sub);
        }
    }
}
