SELECT T0."ItemCode", T0."ItemName", T0."ManBtchNum", T0."ManSerNum" FROM "OITM" T0 WHERE T0."ManBtchNum" = 'Y' OR T0."ManSerNum" = 'Y' ORDER BY T0."ItemCode"
