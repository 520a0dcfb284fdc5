#pragma warning disable 1591

namespace BrideNor.Droid {
	
	
	/// <summary>
	///  Compatibility class that is the analog of the native class Resource
	/// </summary>
	public partial class Resource {
		
		public Resource() {
		}
		
		public class Animation {
			
			/// <summary>abc_fade_in</summary>
			public const int abc_fade_in = 2130771968;
			
			/// <summary>abc_fade_out</summary>
			public const int abc_fade_out = 2130771969;
			
			/// <summary>abc_grow_fade_in_from_bottom</summary>
			public const int abc_grow_fade_in_from_bottom = 2130771970;
			
			/// <summary>abc_popup_enter</summary>
			public const int abc_popup_enter = 2130771971;
			
			/// <summary>abc_popup_exit</summary>
			public const int abc_popup_exit = 2130771972;
			
			/// <summary>abc_shrink_fade_out_from_bottom</summary>
			public const int abc_shrink_fade_out_from_bottom = 2130771973;
			
			/// <summary>abc_slide_in_bottom</summary>
			public const int abc_slide_in_bottom = 2130771974;
			
			/// <summary>abc_slide_in_top</summary>
			public const int abc_slide_in_top = 2130771975;
			
			/// <summary>abc_slide_out_bottom</summary>
			public const int abc_slide_out_bottom = 2130771976;
			
			/// <summary>abc_slide_out_top</summary>
			public const int abc_slide_out_top = 2130771977;
			
			/// <summary>abc_tooltip_enter</summary>
			public const int abc_tooltip_enter = 2130771978;
			
			/// <summary>abc_tooltip_exit</summary>
			public const int abc_tooltip_exit = 2130771979;
			
			/// <summary>btn_checkbox_to_checked_box_inner_merged_animation</summary>
			public const int btn_checkbox_to_checked_box_inner_merged_animation = 2130771980;
			
			/// <summary>btn_checkbox_to_checked_box_outer_merged_animation</summary>
			public const int btn_checkbox_to_checked_box_outer_merged_animation = 2130771981;
			
			/// <summary>btn_checkbox_to_checked_icon_null_animation</summary>
			public const int btn_checkbox_to_checked_icon_null_animation = 2130771982;
			
			/// <summary>btn_checkbox_to_unchecked_box_inner_merged_animation</summary>
			public const int btn_checkbox_to_unchecked_box_inner_merged_animation = 2130771983;
			
			/// <summary>btn_checkbox_to_unchecked_check_path_merged_animation</summary>
			public const int btn_checkbox_to_unchecked_check_path_merged_animation = 2130771984;
			
			/// <summary>btn_checkbox_to_unchecked_icon_null_animation</summary>
			public const int btn_checkbox_to_unchecked_icon_null_animation = 2130771985;
			
			/// <summary>btn_radio_to_off_mtrl_dot_group_animation</summary>
			public const int btn_radio_to_off_mtrl_dot_group_animation = 2130771986;
			
			/// <summary>btn_radio_to_off_mtrl_ring_outer_animation</summary>
			public const int btn_radio_to_off_mtrl_ring_outer_animation = 2130771987;
			
			/// <summary>btn_radio_to_off_mtrl_ring_outer_path_animation</summary>
			public const int btn_radio_to_off_mtrl_ring_outer_path_animation = 2130771988;
			
			/// <summary>btn_radio_to_on_mtrl_dot_group_animation</summary>
			public const int btn_radio_to_on_mtrl_dot_group_animation = 2130771989;
			
			/// <summary>btn_radio_to_on_mtrl_ring_outer_animation</summary>
			public const int btn_radio_to_on_mtrl_ring_outer_animation = 2130771990;
			
			/// <summary>btn_radio_to_on_mtrl_ring_outer_path_animation</summary>
			public const int btn_radio_to_on_mtrl_ring_outer_path_animation = 2130771991;
			
			/// <summary>design_bottom_sheet_slide_in</summary>
			public const int design_bottom_sheet_slide_in = 2130771992;
			
			/// <summary>design_bottom_sheet_slide_out</summary>
			public const int design_bottom_sheet_slide_out = 2130771993;
			
			/// <summary>design_snackbar_in</summary>
			public const int design_snackbar_in = 2130771994;
			
			/// <summary>design_snackbar_out</summary>
			public const int design_snackbar_out = 2130771995;
			
			/// <summary>EnterFromLeft</summary>
			public const int EnterFromLeft = 2130771996;
			
			/// <summary>EnterFromRight</summary>
			public const int EnterFromRight = 2130771997;
			
			/// <summary>ExitToLeft</summary>
			public const int ExitToLeft = 2130771998;
			
			/// <summary>ExitToRight</summary>
			public const int ExitToRight = 2130771999;
			
			/// <summary>fragment_fast_out_extra_slow_in</summary>
			public const int fragment_fast_out_extra_slow_in = 2130772000;
			
			/// <summary>mtrl_bottom_sheet_slide_in</summary>
			public const int mtrl_bottom_sheet_slide_in = 2130772001;
			
			/// <summary>mtrl_bottom_sheet_slide_out</summary>
			public const int mtrl_bottom_sheet_slide_out = 2130772002;
			
			/// <summary>mtrl_card_lowers_interpolator</summary>
			public const int mtrl_card_lowers_interpolator = 2130772003;
			
			/// <summary>nav_default_enter_anim</summary>
			public const int nav_default_enter_anim = 2130772004;
			
			/// <summary>nav_default_exit_anim</summary>
			public const int nav_default_exit_anim = 2130772005;
			
			/// <summary>nav_default_pop_enter_anim</summary>
			public const int nav_default_pop_enter_anim = 2130772006;
			
			/// <summary>nav_default_pop_exit_anim</summary>
			public const int nav_default_pop_exit_anim = 2130772007;
			
			static Animation() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Animation() {
			}
		}
		
		public class Animator {
			
			/// <summary>design_appbar_state_list_animator</summary>
			public const int design_appbar_state_list_animator = 2130837504;
			
			/// <summary>design_fab_hide_motion_spec</summary>
			public const int design_fab_hide_motion_spec = 2130837505;
			
			/// <summary>design_fab_show_motion_spec</summary>
			public const int design_fab_show_motion_spec = 2130837506;
			
			/// <summary>fragment_close_enter</summary>
			public const int fragment_close_enter = 2130837507;
			
			/// <summary>fragment_close_exit</summary>
			public const int fragment_close_exit = 2130837508;
			
			/// <summary>fragment_fade_enter</summary>
			public const int fragment_fade_enter = 2130837509;
			
			/// <summary>fragment_fade_exit</summary>
			public const int fragment_fade_exit = 2130837510;
			
			/// <summary>fragment_open_enter</summary>
			public const int fragment_open_enter = 2130837511;
			
			/// <summary>fragment_open_exit</summary>
			public const int fragment_open_exit = 2130837512;
			
			/// <summary>linear_indeterminate_line1_head_interpolator</summary>
			public const int linear_indeterminate_line1_head_interpolator = 2130837513;
			
			/// <summary>linear_indeterminate_line1_tail_interpolator</summary>
			public const int linear_indeterminate_line1_tail_interpolator = 2130837514;
			
			/// <summary>linear_indeterminate_line2_head_interpolator</summary>
			public const int linear_indeterminate_line2_head_interpolator = 2130837515;
			
			/// <summary>linear_indeterminate_line2_tail_interpolator</summary>
			public const int linear_indeterminate_line2_tail_interpolator = 2130837516;
			
			/// <summary>mtrl_btn_state_list_anim</summary>
			public const int mtrl_btn_state_list_anim = 2130837517;
			
			/// <summary>mtrl_btn_unelevated_state_list_anim</summary>
			public const int mtrl_btn_unelevated_state_list_anim = 2130837518;
			
			/// <summary>mtrl_card_state_list_anim</summary>
			public const int mtrl_card_state_list_anim = 2130837519;
			
			/// <summary>mtrl_chip_state_list_anim</summary>
			public const int mtrl_chip_state_list_anim = 2130837520;
			
			/// <summary>mtrl_extended_fab_change_size_collapse_motion_spec</summary>
			public const int mtrl_extended_fab_change_size_collapse_motion_spec = 2130837521;
			
			/// <summary>mtrl_extended_fab_change_size_expand_motion_spec</summary>
			public const int mtrl_extended_fab_change_size_expand_motion_spec = 2130837522;
			
			/// <summary>mtrl_extended_fab_hide_motion_spec</summary>
			public const int mtrl_extended_fab_hide_motion_spec = 2130837523;
			
			/// <summary>mtrl_extended_fab_show_motion_spec</summary>
			public const int mtrl_extended_fab_show_motion_spec = 2130837524;
			
			/// <summary>mtrl_extended_fab_state_list_animator</summary>
			public const int mtrl_extended_fab_state_list_animator = 2130837525;
			
			/// <summary>mtrl_fab_hide_motion_spec</summary>
			public const int mtrl_fab_hide_motion_spec = 2130837526;
			
			/// <summary>mtrl_fab_show_motion_spec</summary>
			public const int mtrl_fab_show_motion_spec = 2130837527;
			
			/// <summary>mtrl_fab_transformation_sheet_collapse_spec</summary>
			public const int mtrl_fab_transformation_sheet_collapse_spec = 2130837528;
			
			/// <summary>mtrl_fab_transformation_sheet_expand_spec</summary>
			public const int mtrl_fab_transformation_sheet_expand_spec = 2130837529;
			
			/// <summary>nav_default_enter_anim</summary>
			public const int nav_default_enter_anim = 2130837530;
			
			/// <summary>nav_default_exit_anim</summary>
			public const int nav_default_exit_anim = 2130837531;
			
			/// <summary>nav_default_pop_enter_anim</summary>
			public const int nav_default_pop_enter_anim = 2130837532;
			
			/// <summary>nav_default_pop_exit_anim</summary>
			public const int nav_default_pop_exit_anim = 2130837533;
			
			static Animator() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Animator() {
			}
		}
	}
}
#pragma warning restore 1591
