using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace FenreNix.Implementacoes.ViewsPersonalizadas
{
    /// <summary>
    /// View composta por um Entry representando a data no formato "DD/MM/YYYY" junto de um DatePicker que preenche a data em seu formato padrão.
    /// <para>Os dois estão vinculados, e atualizam seus valores entre si quando há alguma mudança.</para>
    /// </summary>
    public class SeletorDataTextoCalendario : ContentView
    {
        private Entry entryData;
        /// <summary>
        /// The DatePicker is kept invisible and input-transparent. It opens only through the
        /// calendar button and serves as the store of the chosen date.
        /// </summary>
        private DatePicker dtpData;

        public Entry GetEntry() => entryData;

        public DatePicker GetDatePicker() => dtpData;

        /// <summary>
        /// Valida se a data especificada foi escolhida
        /// </summary>
        /// <returns></returns>
        public bool DataSelecionada() 
            => DateTime.TryParseExact(entryData.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

        /// <summary>
        /// Obtém a data selecionada
        /// <para>Pode ser a de qualquer uma das opções (campo data ou data proveniente do DatePicker ).</para>
        /// </summary>
        /// <returns></returns>
        public DateTime GetDataSelecionada() => dtpData.Date;
        
        /// <summary>
        /// Cria um componente que permita selecionar data via teclado numérico ou calendário
        /// </summary>
        /// <param name="dataMinima"></param>
        /// <param name="dataMaxima"></param>
        /// <param name="placeholderData"></param>
        public SeletorDataTextoCalendario(DateTime dataMinima, DateTime dataMaxima, string placeholderData)
        {
            dtpData = new DatePicker()
            {
                MinimumDate = dataMinima,
                MaximumDate = dataMaxima,
                IsVisible = false,
                IsEnabled = true,
                HorizontalOptions = LayoutOptions.End,
                Opacity = 0,
                InputTransparent = true,
            };

            entryData = new Entry()
            {
                Placeholder = placeholderData,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
                MaxLength = 10,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                Keyboard = Keyboard.Numeric,
            };

            // Each control holds the other as its BindingContext, and the sync handlers cast it
            // back to reach their partner.
            entryData.BindingContext = dtpData;
            dtpData.BindingContext = entryData;

            entryData.TextChanged += FormatarDataInputTeclado;
            entryData.Unfocused += ValidarDataUnfocus;
            dtpData.DateSelected += AtualizarEntryVinculadoComDatePicker;

            var imgBtnCalendario = new ImageButton()
            {
                Source = "iconmonstr_calendar_sheet.png",
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 50,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(10, 0, 0, 0),
            };
            imgBtnCalendario.Clicked += (sender, e) => {
                // Focus on the hidden DatePicker is what opens the platform calendar dialog.
                Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() => {
                    dtpData.Focus();
                });
            };

            FlexLayout container = new FlexLayout()
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 50,
                Children =
                {
                    entryData,
                    dtpData,
                    imgBtnCalendario
                }
            };

            FlexLayout.SetGrow(entryData, 1.0f);

            Content = container;
        }

        #region Métodos Entry

        private static string ApenasCaracteresData(string value)
        {
            // The digit list repeats '0'. This is harmless, because only membership is tested.
            string allowedChars = "01234567890/";
            return new string(value.Where(c => allowedChars.Contains(c)).ToArray());
        }

        private int GetCharCount(char target, string value)
        {
            int count = 0;
            int length = value.Length;
            while (--length >= 0)
                if (value[length] == target)
                    count++;

            return count;
        }

        /// <summary>
        /// Agiliza o preenchimento que a data deve ter em campos de texto do formato "DD/MM/YYYY".
        /// <para>Ex: Se o usuário digitar "2410", a formatação do campo traz o valor "24/10/"</para>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FormatarDataInputTeclado(object sender, TextChangedEventArgs e)
        {
            // The first assignment, where the old value is null, is not reformatted.
            if (e.NewTextValue == e.OldTextValue || e.OldTextValue == null) return;

            Entry input = (Entry)sender;
            var value = ApenasCaracteresData(e.NewTextValue);

            if (value == string.Empty)
            {
                input.Text = "";
                return;
            }

            try
            {
                value.Replace("/", "");
                int contadorSeparador = GetCharCount('/', value);

                // So de delete
                if (contadorSeparador < GetCharCount('/', e.OldTextValue)) return;

                // Slashes are added after the day (length 2) and the month (length 5). For
                // example, "2410" gets a "/" at "24" and then at "24/10". A complete "dd/MM/yyyy"
                // of 10 characters is validated at once.
                if (value.Length == 2 && contadorSeparador == 0)
                    input.Text = value += "/";
                else if (value.Length == 5 && contadorSeparador == 1)
                    input.Text = value += "/";
                else if (value.Length == 10 && contadorSeparador == 2)
                {
                    ValidarDataUnfocus(sender, new FocusEventArgs((Entry)sender, false));
                }
            }
            catch (Exception)
            {
                Util.ExibeMensagem("Erro!", "Falha ao validar data digitada. Por favor tente novamente.");
                input.Text = "";
                return;
            }

        }

        /// <summary>
        /// Valida a data digitada no formato dd/mm/YYYY quando o foco do aparelho é retirado da Entry
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ValidarDataUnfocus(object sender, FocusEventArgs e)
        {
            Entry input = (Entry)sender;
            if (input.Text == null || input.Text == string.Empty) return;

            // Fewer than 8 digits is incomplete. The field keeps focus so the user either finishes
            // the date or clears it.
            if (input.Text.Replace("/", "").Length < 8)
            {
                Util.ExibeMensagem("Preenchimento incompleto!", "Por favor digite a data completa ou apague totalmente a digitação.");
                input.Focus();
                return;
            }

            DateTime data = new DateTime();
            string value = input.Text;

            if (!DateTime.TryParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out data))
            {
                // Covers 8 digits with misplaced or missing slashes. For example, "24102023"
                // becomes "24/10/2023" before the second parse.
                if (input.Text.Replace("/", "").Length == 8)
                {
                    value = input.Text.Replace("/", "").Insert(2, "/").Insert(5, "/");
                    if (DateTime.TryParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out data))
                    {
                        input.Text = value;
                        AtualizarDatePickerVinculadoComEntry(sender, data);
                        return;
                    }
                }

                Util.ExibeMensagem("Data inválida!", "A data " + value + " digitada é inválida." + Environment.NewLine + Environment.NewLine + "Por favor digite novamente.");
                input.Text = "";
                input.Focus();
                return;
            }

            AtualizarDatePickerVinculadoComEntry(sender, data);
        }

        #endregion

        #region Métodos DatePicker

        /// <summary>
        /// Atualiza o campo de texto baseado em modificações no DatePicker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AtualizarEntryVinculadoComDatePicker(object sender, DateChangedEventArgs e)
        {
            DatePicker input = (DatePicker)sender;
            Entry dataEntry = (Entry)input.BindingContext;
            if (dataEntry.Text != input.Date.ToString("dd/MM/yyyy"))
            {
                dataEntry.Text = input.Date.ToString("dd/MM/yyyy");
            }
        }

        /// <summary>
        /// Atualiza a data do DatePicker baseado em modificações da data do campo de texto
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="newValue"></param>
        private void AtualizarDatePickerVinculadoComEntry(object sender, DateTime newValue)
        {
            Entry currentEntry = (Entry)sender;
            DatePicker relatedDatePicker = (DatePicker)currentEntry.BindingContext;
            // The limits are checked here because assigning an out-of-range Date to the picker
            // would not give the user the message.
            if (newValue > relatedDatePicker.MaximumDate)
            {
                Util.ExibeMensagem("Data inválida!", $"A data {currentEntry.Text} é maior que a data máxima permitida." + Environment.NewLine + Environment.NewLine + "Por favor digite novamente.");
                currentEntry.Text = "";
                currentEntry.Focus();
                return;
            }

            if (newValue < relatedDatePicker.MinimumDate)
            {
                Util.ExibeMensagem("Data inválida!", $"A data {currentEntry.Text} é menor que a data mínima permitida." + Environment.NewLine + Environment.NewLine + "Por favor digite novamente.");
                currentEntry.Text = "";
                currentEntry.Focus();
                return;
            }

            // The value is assigned only when it changes, so DateSelected does not fire needlessly
            // and rewrite the Entry.
            if (relatedDatePicker.Date != newValue)
            {
                relatedDatePicker.Date = newValue;
            }
        }

        #endregion
        
        /// <summary>
        /// Reseta os campos deste componente
        /// </summary>
        public void Reset()
        {
            // Clears the text, but the picker keeps today's date, so GetDataSelecionada still
            // returns a date.
            dtpData.Date = DateTime.Now;
            entryData.Text = "";
        }
    }
}
