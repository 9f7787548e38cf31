namespace UK_GIS
{
    //Результат операции: признак ошибки, сообщение и значение
    public class RetVal
    {
        public bool HasError = false;
        public string Message = "";
        public string Val = null; //null - значение не установлено

        public void SetError(string message)
        {
            HasError = true;
            Message = message;
        }
    }
}
