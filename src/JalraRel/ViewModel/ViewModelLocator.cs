namespace JalraRel.ViewModel
{
    public static class ViewModelLocator
    {
        /// <summary>
        /// The device picture, a resource of this assembly.
        /// </summary>
        public static readonly string Pic = "pack://application:,,,/JalraRel;component/Resources/Device.png";
    }
}
