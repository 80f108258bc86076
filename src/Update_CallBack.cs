namespace calrivio
{
    /// <summary>
    /// 更新回调，由Api.Set_Update_CallBack保存
    /// </summary>
    public delegate void Update_CallBack();
}
