/*
 * Code-behind for the patient information view that only loads its markup.
 */
namespace ValsaTra.Views.Pages.OfflineCapture;

public partial class PatientInfoView
{
    public PatientInfoView()
    {
        InitializeComponent();
    }
}
