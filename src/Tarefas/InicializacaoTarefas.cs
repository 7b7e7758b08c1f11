using System.Globalization;
using System.Threading;

namespace Tarefas
{
    public static class InicializacaoTarefas
    {
        // Valores e datas no padrão brasileiro, no processo e nas threads novas.
        public static void Configurar()
        {
            CultureInfo cultura = new CultureInfo("pt-BR");
            Thread.CurrentThread.CurrentCulture = cultura;
            Thread.CurrentThread.CurrentUICulture = cultura;
            CultureInfo.DefaultThreadCurrentCulture = cultura;
            CultureInfo.DefaultThreadCurrentUICulture = cultura;
        }
    }
}
