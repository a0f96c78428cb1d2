/*
 * Boots the Xamarin.Forms application. The constructor first registers ten named styles in the
 * application resource dictionary and only then wraps the first page in a NavigationPage, so pages
 * can find those styles by key. Static properties hold values shared by the whole process, such as
 * the logged-in user, the operated customer, the company, server address parts and a few loose
 * values. OnStart clears the version-check flag on each launch. A replaceable static callback
 * decides how the hardware back button is handled, and CallHardwareBackPressed falls back to true
 * when no callback is set.
 */
using System;
using BeanWms.ClassesBean;
using AppWms.Classes;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix
{
    public partial class App : Application
    {
        public App()
        {
            // Styles are added before the first page is built, so that page can already resolve
            // these keys while it is being constructed; swapping the two lines would leave them
            // missing at that point.
            Resources = IniciarEstilosPersonalizados(Resources);
            // Wrapping the page in a NavigationPage provides the push and pop stack used for
            // moving between screens.
            MainPage = new NavigationPage(new MainPage());
        }

        /// <summary>
        /// These properties are static, so a value set on one screen stays visible to every other
        /// screen until the process ends or it is overwritten.
        /// </summary>
        internal static Usuario Logado { get; set; }
        internal static Cliente ClienteOperacao { get; set; }
        internal static Empresa Empresa { get; set; }
        internal static string UrlPrincipal { get; set; }
        internal static string UrlPorta { get; set; }
        internal static string NumeroSerie { get; set; }
        internal static double ResultadoCalculadora { get; set; }
        internal static string Lote { get; set; }
        internal static string Validade { get; set; }
        /// <summary>
        /// Reset to false in OnStart on every launch; OnResume leaves it alone, so returning from
        /// the background keeps the earlier result.
        /// </summary>
        internal static bool VersaoAppValidada { get; set; }

        /// <summary>
        /// Builds each style in code, adds all of them to the given dictionary under fixed string
        /// keys and returns the same dictionary instance.
        /// </summary>
        private ResourceDictionary IniciarEstilosPersonalizados(ResourceDictionary dicionarioRecursos)
        {
            // Any exception while building or adding styles is swallowed: keys added before the
            // failure stay, later ones are skipped, and the app still starts with the partial
            // dictionary.
            try
            {
                // Bold, medium-size Span style; it differs from spanValorItemLista only by the
                // bold attribute.
                var spanLabelItemLista = new Style(targetType: typeof(Span))
                {
                    Setters = 
                    {
                        new Setter
                        {
                            // GetNamedSize is evaluated once here, so the platform's medium size
                            // is fixed into the style at startup.
                            Property = Span.FontSizeProperty,
                            Value = Device.GetNamedSize(NamedSize.Medium, typeof(Span))
                        },
                        new Setter
                        {
                            Property = Span.FontAttributesProperty,
                            Value = FontAttributes.Bold
                        }
                    }
                };

                var spanValorItemLista = new Style(targetType: typeof(Span))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Span.FontSizeProperty,
                            Value = Device.GetNamedSize(NamedSize.Medium, typeof(Span))
                        }
                    }
                };

                // Grey, regular text; the explicit None attribute makes it differ from
                // spanValorInfo, which is dark green and bold.
                var spanLabelInfo = new Style(targetType: typeof(Span))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Span.FontSizeProperty,
                            Value = Device.GetNamedSize(NamedSize.Medium, typeof(Span))
                        },
                        new Setter
                        {
                            Property = Span.TextColorProperty,
                            Value = Color.DimGray
                        },
                        new Setter
                        {
                            Property = Span.FontAttributesProperty,
                            Value = FontAttributes.None
                        }
                    }
                };

                var spanValorInfo = new Style(targetType: typeof(Span))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Span.FontSizeProperty,
                            Value = Device.GetNamedSize(NamedSize.Medium, typeof(Span))
                        },
                        new Setter
                        {
                            Property = Span.TextColorProperty,
                            Value = Color.DarkGreen
                        },
                        new Setter
                        {
                            Property = Span.FontAttributesProperty,
                            Value = FontAttributes.Bold
                        }
                    }
                };

                // Entry style for display-only fields: read-only, no spell check, aligned to the
                // bottom of its cell and stretched to fill the width.
                var entryReadonly = new Style(targetType: typeof(Entry))
                {
                    Setters =
                    {
                        new Setter {
                            // The Thickness(10, 0) set below means 10 units left and right and
                            // none top and bottom.
                            Property = Entry.FontSizeProperty,
                            Value = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),},
                        new Setter
                        {
                            Property = Entry.IsReadOnlyProperty,
                            Value = true
                        },
                       new Setter
                       {
                            Property = Entry.VerticalOptionsProperty,
                            Value = LayoutOptions.End
                       },
                       new Setter
                       {
                           Property = Entry.HorizontalOptionsProperty,
                           Value = LayoutOptions.FillAndExpand
                       },
                        new Setter
                        {
                            Property = Entry.MarginProperty,
                            Value = new Thickness(10, 0)
                        },
                        new Setter
                        {
                            Property = Entry.IsSpellCheckEnabledProperty,
                            Value = false
                        }
                    }
                };

                // Square 40 by 40 camera icon on a transparent background; AspectFit keeps the
                // image's proportions inside that square.
                var imgBtnScannerCamera = new Style(targetType: typeof(ImageButton))
                {
                    Setters =
                    {
                        new Setter
                        {
                            // The layout setters below go through Entry, but
                            // VerticalOptionsProperty and HorizontalOptionsProperty are inherited
                            // from View, so they are the same properties the ImageButton has.
                            Property = ImageButton.SourceProperty,
                            Value = "camera"
                        },
                        new Setter
                        {
                            Property = Entry.VerticalOptionsProperty,
                            Value = LayoutOptions.End
                        },
                        new Setter
                        {
                            Property = Entry.HorizontalOptionsProperty,
                            Value = LayoutOptions.Center
                        },
                        new Setter
                        {
                            Property = ImageButton.HeightRequestProperty,
                            Value = 40
                        },
                        new Setter
                        {
                            Property = ImageButton.WidthRequestProperty,
                            Value = 40
                        },
                        new Setter
                        {
                            Property = ImageButton.BackgroundColorProperty,
                            Value = Color.Transparent
                        },
                        new Setter
                        {
                            Property = ImageButton.AspectProperty,
                            Value = Aspect.AspectFit
                        },
                        new Setter
                        {
                            Property = ImageButton.MarginProperty,
                            Value = new Thickness(5, 0)
                        }
                    }
                };

                // Filled action button with white bold text, a 2-unit blue border, 6-unit rounded
                // corners and 2-unit padding, stretched across the available width.
                var btnAcaoAzul = new Style(targetType: typeof(Button))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Button.BackgroundColorProperty,
                            Value = Color.FromRgb(124, 196, 222)
                        },
                        new Setter
                        {
                            Property = Button.VerticalOptionsProperty,
                            Value = LayoutOptions.Center
                        },
                        new Setter
                        {
                            Property = Button.HorizontalOptionsProperty,
                            Value = LayoutOptions.FillAndExpand
                        },
                        new Setter
                        {
                            Property = Button.MarginProperty,
                            Value = new Thickness(0)
                        },
                        new Setter
                        {
                            Property = Button.PaddingProperty,
                            Value = new Thickness(2)
                        },
                        new Setter
                        {
                            Property = Button.BorderWidthProperty,
                            Value = 2
                        },
                        new Setter
                        {
                            Property = Button.BorderColorProperty,
                            Value = Color.DeepSkyBlue
                        },
                        new Setter
                        {
                            Property = Button.CornerRadiusProperty,
                            Value = 6
                        },
                        new Setter
                        {
                            Property = Button.TextColorProperty,
                            Value = Color.White
                        },
                        new Setter
                        {
                            Property = Button.FontSizeProperty,
                            Value = Device.GetNamedSize(NamedSize.Medium, typeof(Button))
                        },
                        new Setter
                        {
                            Property = Button.FontAttributesProperty,
                            Value = FontAttributes.Bold
                        }
                    }
                };

                // Scanner input style: unlike entryPadrao it shows the clear button while editing,
                // uses a Search return key and forces the text keyboard.
                var entryScanner = new Style(targetType: typeof(Entry))
                {
                    Setters =
                    {
                        new Setter {
                            Property = Entry.FontSizeProperty,
                            Value = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),},
                       new Setter
                       {
                            Property = Entry.VerticalOptionsProperty,
                            Value = LayoutOptions.Center
                       },
                       new Setter
                       {
                           Property = Entry.HorizontalOptionsProperty,
                           Value = LayoutOptions.FillAndExpand
                       },
                        new Setter
                        {
                            Property = Entry.IsSpellCheckEnabledProperty,
                            Value = false
                        },
                        new Setter
                        {
                            Property = Entry.ClearButtonVisibilityProperty,
                            Value = ClearButtonVisibility.WhileEditing
                        },
                        new Setter
                        {
                            Property = Entry.ReturnTypeProperty,
                            Value = ReturnType.Search
                        },
                        new Setter
                        {
                            Property = Entry.KeyboardProperty,
                            Value = Keyboard.Text
                        }
                    }
                };

                // General input style whose Next return key moves to the following field.
                var entryPadrao = new Style(targetType: typeof(Entry))
                {
                    Setters =
                    {
                        new Setter {
                            Property = Entry.FontSizeProperty,
                            Value = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),},
                       new Setter
                       {
                            Property = Entry.VerticalOptionsProperty,
                            Value = LayoutOptions.Center
                       },
                       new Setter
                       {
                           Property = Entry.HorizontalOptionsProperty,
                           Value = LayoutOptions.FillAndExpand
                       },
                        new Setter
                        {
                            Property = Entry.IsSpellCheckEnabledProperty,
                            Value = false
                        },
                        new Setter
                        {
                            Property = Entry.ReturnTypeProperty,
                            Value = ReturnType.Next
                        }
                    }
                };

                // Label version of spanLabelItemLista: bold, medium size.
                var labelItemLista = new Style(targetType: typeof(Label))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.FontSizeProperty,
                            Value = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                        },
                        new Setter
                        {
                            Property = Label.FontAttributesProperty,
                            Value = FontAttributes.Bold
                        }
                    }
                };

                // ResourceDictionary.Add throws when a key is already present, so a duplicate key
                // here ends the try block and the keys after it are not registered.
                dicionarioRecursos.Add("spanLabelItemLista", spanLabelItemLista);
                dicionarioRecursos.Add("spanValorItemLista", spanValorItemLista);
                dicionarioRecursos.Add("entryReadonly", entryReadonly);
                dicionarioRecursos.Add("imgBtnScannerCamera", imgBtnScannerCamera);
                dicionarioRecursos.Add("btnAcaoAzul", btnAcaoAzul);
                dicionarioRecursos.Add("entryScanner", entryScanner);
                dicionarioRecursos.Add("spanLabelInfo", spanLabelInfo);
                dicionarioRecursos.Add("spanValorInfo", spanValorInfo);
                dicionarioRecursos.Add("entryPadrao", entryPadrao);
                dicionarioRecursos.Add("labelItemLista", labelItemLista);
            }
            catch { }

            // Returned even after a swallowed exception, so the constructor always gets a
            // dictionary back.
            return dicionarioRecursos;
        }

        /// <summary>
        /// Awaiting this pauses the caller without blocking the UI thread; Task.Delay waits
        /// indefinitely for -1 and throws for any other negative value.
        /// </summary>
        public static async Task Sleep(int ms)
        {
            await Task.Delay(ms);
        }

        protected override void OnStart()
        {
            // Runs once per cold start, so the version check has to pass again on each launch.
            VersaoAppValidada = false;
        }

        /// <summary>
        /// Empty, so nothing is saved or cleared when the app goes to the background and the static
        /// values keep their contents.
        /// </summary>
        protected override void OnSleep()
        {
            
        }

        protected override void OnResume()
        {
            
        }

        /// <summary>
        /// Only one handler is held at a time and assigning a new one replaces the old; the getter
        /// is private, so other code can set the handler but only this class can call it.
        /// </summary>
        public static Func<Task<bool?>> HardwareBackPressed { private get; set; }

        public static async Task<bool?> CallHardwareBackPressed()
        {
            // Reading the property into a local means a handler cleared by other code between the
            // null check and the call cannot lead to a call on null.
            var callback = HardwareBackPressed;
            if (callback != null)
            {
                // The handler's own result, which may be true, false or null, is passed on
                // unchanged.
                return await callback();
            }

            // With no handler registered the result is always true.
            return true;
        }
    }
}
