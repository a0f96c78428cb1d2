/*
 * Implements a four-operation calculator page whose button handlers share a state machine held in
 * currentState. OnClear resets that state and is called by the constructor. Each result is also
 * written to FenreNix.App.ResultadoCalculadora, and OkAsync closes the modal page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AppWms.Paginas.Outros {

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalculadoraPage : ContentPage {
        /// <summary>
        /// A value of 1 or 2 selects which operand digits update. The value -2 after an operator
        /// and -1 after a result make the next digit start a fresh display.
        /// </summary>
        private int currentState = 1;
        private string mathOperator;
        private double firstNumber, secondNumber;

        public CalculadoraPage() {
            InitializeComponent();
            OnClear(new Object(), new EventArgs());
        }

        void OnSelectNumber(Object sender, EventArgs e) {

            var btn = (Button)sender;
            string pressed = btn.Text;

            // For example, state -2 becomes 2 here, so the following digits fill secondNumber.
            if (this.resultText.Text == "0" || currentState < 0) {
                this.resultText.Text = "";
                if (currentState < 0)
                    currentState *= -1;
            }

            this.resultText.Text += pressed;

            double number;
            if (Double.TryParse(this.resultText.Text, out number)) {
                this.resultText.Text = number.ToString();
                if (currentState == 1)
                    firstNumber = number;
                else
                    secondNumber = number;
            }
        }

        void OnSelectOperator(Object sender, EventArgs e) {

            currentState = -2;
            var btn = (Button)sender;
            string pressed = btn.Text;
            this.mathOperator = pressed;
        }

        void OnClear(Object sender, EventArgs e) {

            firstNumber = secondNumber = 0;
            currentState = 1;
            this.resultText.Text = "0";
            FenreNix.App.ResultadoCalculadora = 0;
        }

        void OnCalculate(Object sender, EventArgs e) {

            // Only runs once a digit of the second operand has been typed, so pressing = right
            // after an operator does nothing.
            if (currentState == 2) {

                var result = 0.0;

                // Any operator other than +, - or × divides, and dividing by zero gives 0.
                if (this.mathOperator == "+")
                    result = firstNumber + secondNumber;
                else if (this.mathOperator == "-")
                    result = firstNumber - secondNumber;
                else if (this.mathOperator == "×")
                    result = firstNumber * secondNumber;
                else
                    result = secondNumber == 0 ? 0 : firstNumber / secondNumber;

                // Shows at most five decimals, so 1/3 displays as 0.33333.
                this.resultText.Text = result.ToString("##########0.#####");
                // An operator pressed next chains onto this result, while a digit pressed next
                // replaces it.
                firstNumber = result;
                currentState = -1;
                FenreNix.App.ResultadoCalculadora = result;
            }
        }

        void OkAsync(Object sender, System.EventArgs e) {
            this.Navigation.PopModalAsync();
        }

    }

}
