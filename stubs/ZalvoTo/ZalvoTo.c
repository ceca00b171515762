/* Stands in for the native half of ZalvoTo.dll (not in the repository): the product's about box,
 * which the equipment editor opens through ShowZallanexAboutbox. A native window cannot be had
 * here, so this plain stand-in only returns. */
void ShowZallanexAboutbox(int bCheckTopMost)
{
    (void)bCheckTopMost;
}
