/*
 * A WPF binding source: its indexer forwards to TranslationManager.Get, and CurrentFlowDirection
 * is right-to-left only for "ar". It subscribes to LanguageChanged once, when the singleton is
 * built, and re-raises the change so that bound text and layout direction refresh.
 */
using System.ComponentModel;
using System.Windows;

namespace TorriBex.Services
{
    public sealed class TranslationProxy : INotifyPropertyChanged
    {
        private static readonly TranslationProxy _instance = new TranslationProxy();
        public static TranslationProxy Instance => _instance;

        public event PropertyChangedEventHandler? PropertyChanged;

        private TranslationProxy()
        {
            TranslationManager.Instance.LanguageChanged += OnLanguageChanged;
        }

        private void OnLanguageChanged()
        {
            // "Item[]" tells WPF that every indexer binding on this object is stale, so one
            // notification refreshes all translated strings.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentFlowDirection)));
        }

        public string this[string key] => TranslationManager.Instance.Get(key);

        public FlowDirection CurrentFlowDirection =>
            TranslationManager.Instance.CurrentLang == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }
}
