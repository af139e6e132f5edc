/*
 * Lets a page build controls asynchronously: InitializeAsync awaits base initialization, then
 * CreateChildControlsAsync, while CreateChildControls is sealed to do nothing.
 */
using System.Threading.Tasks;

namespace Privobex.ProGet.WebApplication.Pages
{
    internal abstract class ProGetSimpleAsyncPageBase : ProGetSimplePageBase
    {
        protected abstract Task CreateChildControlsAsync();

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            await this.CreateChildControlsAsync();
        }

        protected sealed override void CreateChildControls() { }
    }
}
