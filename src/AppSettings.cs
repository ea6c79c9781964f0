/*
 * Holds the label-printing options as one plain mutable object: printer name, label width and
 * height in millimetres, orientation, and X/Y offset in millimetres. Orientation is stored only as
 * a string, so it can be saved and loaded as text. LabelOrientationEnum converts that same string
 * to and from the LabelOrientation enum each time it is read or set. The field initialisers are
 * the values an instance holds before any saved settings are copied in.
 */
using System;

namespace AllaVio
{
    public class AppSettings
    {
        private string _selectedPrinterName = string.Empty;
        private double _labelWidthMm = 58;
        private double _labelHeightMm = 40;
        private string _labelOrientationString = "Landscape"; // Строковое представление для сохранения/загрузки
        private double _labelOffsetXMm;
        private double _labelOffsetYMm;

        public string SelectedPrinterName
        {
            get { return _selectedPrinterName; }
            // Null becomes an empty string, so this property never returns null.
            set { _selectedPrinterName = value ?? string.Empty; }
        }

        public double LabelWidthMm
        {
            get { return _labelWidthMm; }
            set { _labelWidthMm = value; }
        }

        public double LabelHeightMm
        {
            get { return _labelHeightMm; }
            set { _labelHeightMm = value; }
        }

        // Свойство для ориентации (строковое)
        public string LabelOrientationString
        {
            get { return _labelOrientationString; }
            set { _labelOrientationString = value; }
        }

        // Свойство для ориентации (enum) - для удобства
        public LabelOrientation LabelOrientationEnum
        {
            // Any string Enum.TryParse cannot read, including an empty one, reads as Landscape,
            // and the stored string is left unchanged.
            get
            {
                // Парсим строку обратно в enum
                if (Enum.TryParse<LabelOrientation>(_labelOrientationString, out var orientation))
                {
                    return orientation;
                }
                return LabelOrientation.Landscape; // Значение по умолчанию
            }
            set
            {
                // Сериализуем enum в строку
                _labelOrientationString = value.ToString();
            }
        }

        public double LabelOffsetXMm
        {
            get { return _labelOffsetXMm; }
            set { _labelOffsetXMm = value; }
        }

        public double LabelOffsetYMm
        {
            get { return _labelOffsetYMm; }
            set { _labelOffsetYMm = value; }
        }
    }
}
