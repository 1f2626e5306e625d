SELECT T0."DocEntry", T0."DocNum", T0."U_Status" AS "Status", T0."U_Remarks" AS "Remarks" FROM "@CT_PF_OPRE" T0 WHERE T0."U_Status" = 'O' ORDER BY T0."DocNum"
