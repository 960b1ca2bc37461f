/*
 * Supplies only the title for the plan page and holds no other state.
 */
namespace FenroMex.ViewModels
{
    public class PlanViewModel : BaseViewModel
    {
        public PlanViewModel()
        {
            Title = "Plan";
        }
    }
}
