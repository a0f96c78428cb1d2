/*
 * Base content page that gives every derived page its own new PreSaidaMediator, created in the
 * constructor.
 */
using FenreNix.Implementacoes.Mediators;
using Xamarin.Forms;

namespace FenreNix.Paginas.PreSaida
{
    public class BasePreSaidaPage : ContentPage
    {
        protected PreSaidaMediator Mediator;
        public BasePreSaidaPage()
        {

            Mediator = new PreSaidaMediator();
        }
       
     


    }
}
